/*
 * Tracks which contacts are online by polling each cluster's presence service on one worker
 * thread. SetContacts, SetVisible and Dispose change shared state under gate and signal wake, so
 * the worker re-polls at once instead of waiting for its delay. Each poll queries every endpoint
 * in batches, combines the answers with OR and merges them into states. Changed fires on the
 * worker thread when any entry changes. Start must be called before anything is polled.
 */
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

/// <summary>One cluster's presence service: its registrar key and route.</summary>
internal sealed class PresenceEndpoint
{
    public byte[] Root = Array.Empty<byte>();
    public TlsRoute Route = null!;
}

/// <summary>
/// Polls every cluster's presence service for the contact IDs on a background thread while the
/// window is visible and this device has a valid ID. A contact is online when any cluster says
/// so; State is null until a poll has answered for it. Changed may fire on any thread.
/// </summary>
internal sealed class LinuxPresence : IDisposable
{
    /// <summary>
    /// Polling runs every 30 seconds, and each query carries at most 128 IDs.
    /// </summary>
    const int Interval = 30000, Batch = 128;
    readonly IReadOnlyList<PresenceEndpoint> endpoints;
    readonly Func<string> ownId;
    readonly Func<PresenceEndpoint, string, string[], bool[]> query;
    readonly int interval;
    readonly object gate = new();
    readonly Dictionary<string, bool> states = new(StringComparer.Ordinal);
    /// <summary>
    /// An auto-reset event, so each Set ends at most one wait.
    /// </summary>
    readonly AutoResetEvent wake = new(false);
    string[] contacts = Array.Empty<string>();
    bool visible, disposed;
    Thread? worker;
    public event Action? Changed;
    internal LinuxPresence(ConnectionConfig config, Func<string> ownId)
        : this(config.PresenceEndpoints, ownId, (endpoint, own, ids) => PresenceClient.Query(endpoint.Route, endpoint.Root, own, ids), Interval) { }
    internal LinuxPresence(IReadOnlyList<PresenceEndpoint> endpoints, Func<string> ownId, Func<PresenceEndpoint, string, string[], bool[]> query, int interval)
    { this.endpoints = endpoints; this.ownId = ownId; this.query = query; this.interval = interval; }
    internal void SetContacts(IEnumerable<string> ids)
    {
        // Invalid IDs and duplicates are dropped, so ["a", "a", bad] keeps one "a". The wake then
        // makes the new list be polled at once.
        lock (gate) contacts = ids.Where(IdentityMessage.ValidId).Distinct(StringComparer.Ordinal).ToArray();
        wake.Set();
    }
    /// <summary>
    /// Only becoming visible wakes the worker; hiding takes effect at the next poll.
    /// </summary>
    internal void SetVisible(bool value) { lock (gate) visible = value; if (value) wake.Set(); }
    internal bool? State(string id) { lock (gate) return states.TryGetValue(id, out var online) ? online : null; }
    internal void Start()
    {
        // Does nothing when there are no endpoints or a worker already exists.
        if (endpoints.Count == 0 || worker != null) return;
        worker = new Thread(Poll) { IsBackground = true, Name = "Presence" };
        worker.Start();
    }
    void Poll()
    {
        int delay = interval;
        while (true)
        {
            string[] ids; string own;
            // Copies the list under the lock; while hidden the list is empty, so no query is made
            // but the loop keeps waiting.
            lock (gate) { if (disposed) return; ids = visible ? contacts : Array.Empty<string>(); }
            // If ownId throws, the empty string fails the ID check and the poll is skipped.
            try { own = ownId(); } catch (Exception) { own = ""; }
            if (ids.Length > 0 && IdentityMessage.ValidId(own))
            {
                var online = new Dictionary<string, bool>(StringComparer.Ordinal);
                bool answered = false;
                foreach (var endpoint in endpoints)
                    for (int start = 0; start < ids.Length; start += Batch)
                    {
                        // 300 IDs make batches of 0–127, 128–255 and 256–299.
                        var batch = ids.Skip(start).Take(Batch).ToArray();
                        try
                        {
                            var result = query(endpoint, own, batch);
                            // The results line up with the batch by index, and an ID stays online
                            // once any cluster has reported it online.
                            for (int i = 0; i < batch.Length; i++) online[batch[i]] = (online.TryGetValue(batch[i], out var seen) && seen) || result[i];
                            answered = true;
                        }
                        catch (Exception exception) when (exception is IOException or System.Net.Sockets.SocketException or TimeoutException
                            or InvalidDataException or System.Security.Authentication.AuthenticationException or System.Security.Cryptography.CryptographicException or ObjectDisposedException) { }
                    }
                // Without any answer the poll backs off up to eight intervals.
                delay = answered ? interval : Math.Min(delay * 2, interval * 8);
                bool changed = false;
                // Only IDs that were answered are updated; other entries keep their earlier value.
                lock (gate) foreach (var item in online)
                    if (!states.TryGetValue(item.Key, out var old) || old != item.Value) { states[item.Key] = item.Value; changed = true; }
                // Invoked outside the lock on the worker thread.
                if (changed) Changed?.Invoke();
            }
            wake.WaitOne(delay);
        }
    }
    /// <summary>
    /// The worker sees the disposed flag at the top of its next loop and exits; the Set wakes it
    /// from its wait.
    /// </summary>
    public void Dispose() { lock (gate) disposed = true; wake.Set(); }
}
