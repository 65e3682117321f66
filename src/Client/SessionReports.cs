/*
 * Tracks call sessions and reports them to a statistics service from a background thread. Begin
 * registers an entry, End freezes its elapsed seconds, and both wake the worker, which otherwise
 * polls every 5 or 10 seconds. When the host is ready, the worker builds a report of up to 16
 * entries, signs it with the device identity and posts it. Closed entries are removed only after
 * the server answers with ok set to true. The entry list, cursor and stopping flag are shared with
 * the worker under gate, and Dispose closes every entry and lets the worker make one last attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SoldeLin.Compatibility;

namespace SoldeLin.Client;

internal sealed class SessionReports : IDisposable
{
    /// <summary>
    /// Sid is random per entry and Clock starts at construction, so elapsed time counts from Begin.
    /// Sequence, Closed and Elapsed change only under gate.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly string Sid = Guid.NewGuid().ToString();
        internal readonly string Peer, Direction, Correlation, Route, Relay;
        internal readonly long Started;
        internal readonly Stopwatch Clock = Stopwatch.StartNew();
        internal int Sequence;
        internal bool Closed;
        internal long Elapsed;
        internal Entry(string peer, string direction, string correlation, string route,
            string relay, long started)
        {
            Peer = peer; Direction = direction; Correlation = correlation; Route = route;
            Relay = relay; Started = started;
        }
    }

    private readonly DeviceIdentity identity;
    private readonly Func<bool> ready;
    private readonly Func<long> epoch;
    private readonly object gate = new object();
    private readonly List<Entry> entries = new List<Entry>();
    private readonly AutoResetEvent wake = new AutoResetEvent(false);
    private readonly Thread worker;
    private bool stopping;
    /// <summary>
    /// Set once the worker has attempted a send while ready. It allows a final report during
    /// shutdown even if ready() has turned false.
    /// </summary>
    private bool wasReady;
    /// <summary>
    /// Start index of the next report window, so that more than 16 entries are reported in turns.
    /// </summary>
    private int cursor;
    /// <summary>
    /// Epoch second after which a report is sent even with no entries. It starts at 0, so the first
    /// ready pass sends one.
    /// </summary>
    private long nextMetadata;
    internal string LastResult { get; private set; }

    internal SessionReports(DeviceIdentity identity, Func<bool> ready,
        Func<long> epoch = null)
    {
        this.identity = identity;
        this.ready = ready;
        this.epoch = epoch ?? Epoch;
        // A background thread does not keep the process alive. It starts at once and idles until
        // it is woken or its wait times out.
        worker = new Thread(Run) { IsBackground = true, Name = "SoldeLin statistics" };
        worker.Start();
    }

    internal static long Epoch()
    {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    /// <summary>
    /// Begin orders the ids by direction (caller first), so both ends of one session hash the same
    /// text and get the same 64-character lowercase SHA-256 hex. An invalid id or session 0 gives
    /// an empty string.
    /// </summary>
    internal static string Correlation(string source, string target, ulong session)
    {
        if (!IdentityMessage.ValidId(source) || !IdentityMessage.ValidId(target) || session == 0UL)
            return "";
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                "soldelin-usage-link-v1:" + source + ":" + target + ":" +
                session.ToString(CultureInfo.InvariantCulture)))).Replace("-", "").ToLowerInvariant();
    }

    internal Entry Begin(string peer, string direction, ulong session, bool direct,
        string relay = "", string gateway = "")
    {
        var own = identity.Id;
        if (!IdentityMessage.ValidId(peer)) peer = "unknown";
        // Direct sessions store an empty relay. Relay sessions store a description built from the
        // relay setting and gateway only, without a connected address.
        var entry = new Entry(peer, direction,
            direction == "outgoing" ? Correlation(own, peer, session) : Correlation(peer, own, session),
            direct ? "direct" : "relay",
            direct ? "" : SessionRelayInfo.Description(relay, gateway), epoch());
        lock (gate)
        {
            // Returns null once stopping or when 32 entries are already held. End accepts null as
            // a no-op.
            if (stopping || entries.Count >= 32)
                return null;
            entries.Add(entry);
        }
        wake.Set();
        return entry;
    }

    internal void End(Entry entry)
    {
        if (entry == null)
            return;
        lock (gate)
        {
            // End is idempotent, and Elapsed is frozen in whole seconds, truncated by integer
            // division.
            if (entry.Closed)
                return;
            entry.Elapsed = entry.Clock.ElapsedMilliseconds / 1000L;
            entry.Closed = true;
        }
        wake.Set();
    }

    internal void Changed()
    {
        wake.Set();
    }

    /// <summary>
    /// Takes up to 16 entries starting at cursor and wrapping around, raises each one's Sequence,
    /// and returns the closed ones so that Send removes them only after acknowledgement. Example
    /// with 20 entries: cursor 0 reports indexes 0 to 15 and sets cursor to 16; the next call
    /// reports 16 to 19 and 0 to 11 and sets cursor to 12.
    /// </summary>
    internal Dictionary<string, object> Build(out List<Entry> closed)
    {
        var sessions = new List<object>();
        closed = new List<Entry>();
        lock (gate)
        {
            var count = entries.Count;
            var bounded = Math.Min(16, count);
            for (var index = 0; index < bounded; index++)
            {
                var entry = entries[(cursor + index) % count];
                sessions.Add(new Dictionary<string, object> {
                    { "sid", entry.Sid }, { "peer", entry.Peer },
                    { "direction", entry.Direction }, { "started", entry.Started },
                    { "elapsed", entry.Closed ? entry.Elapsed
                        : entry.Clock.ElapsedMilliseconds / 1000L },
                    { "closed", entry.Closed }, { "sequence", ++entry.Sequence },
                    { "correlation", entry.Correlation }, { "route", entry.Route },
                    { "relay", entry.Relay }
                });
                if (entry.Closed)
                    closed.Add(entry);
            }
            // Indexing by (cursor + index) % count stays in range even if removals have shrunk the
            // list below the old cursor.
            cursor = count == 0 ? 0 : (cursor + bounded) % count;
        }
        return new Dictionary<string, object> {
            { "purpose", "soldelin-session-report-v1" }, { "id", identity.Id },
            { "timestamp", epoch() }, { "nonce", Guid.NewGuid().ToString() },
            { "sessions", sessions }, { "client", new Dictionary<string, object> {
                { "version", "0.1.5" }, { "build", 160 },
                { "platform", "linux" }, { "edition", "installed" },
                { "family", "independent" }, { "host_ready", ready() }
            }}
        };
    }

    /// <summary>
    /// Payloads over 12288 bytes are refused before signing. The result wraps the JSON and its
    /// signature as base64, and the signature buffer is zeroed afterwards.
    /// </summary>
    internal byte[] Envelope(Dictionary<string, object> report)
    {
        var bytes = AccountJson.Encode(report);
        if (bytes.Length > 12288)
            throw new InvalidDataException("Statistics report size");
        var signature = identity.SignReport(bytes);
        try
        {
            return AccountJson.Encode(new Dictionary<string, object> {
                { "payload", Convert.ToBase64String(bytes) },
                { "signature", Convert.ToBase64String(signature) }
            });
        }
        finally { Array.Clear(signature, 0, signature.Length); }
    }

    /// <summary>
    /// There are two transports, the direct service and plain HTTPS. In both, any failure throws
    /// before removal, so closed entries stay for the next round and get a new Sequence number
    /// then.
    /// </summary>
    private void Send()
    {
        List<Entry> closed;
        var report = Build(out closed);
        var body = Envelope(report);
        if (DirectServices.Enabled)
        {
            var decoded = AccountJson.Decode(DirectHttpDownloads.PostReport(body));
            object okText;
            if (!decoded.TryGetValue("ok", out okText) || !(okText is bool) || !(bool)okText)
                throw new IOException("Statistics not acknowledged");
            lock (gate)
                foreach (var entry in closed)
                    entries.Remove(entry);
            LastResult = "ok";
            return;
        }
        var request = (HttpWebRequest)WebRequest.Create("https://soldelin.example/client/session-report");
        request.Method = "POST";
        // A single HTTP/1.0 request with no redirects and no keep-alive, limited to 4 seconds for
        // connecting and for each read or write.
        request.ProtocolVersion = HttpVersion.Version10;
        request.ContentType = "application/json";
        request.ContentLength = body.Length;
        request.AllowAutoRedirect = false;
        request.Timeout = 4000;
        request.ReadWriteTimeout = 4000;
        request.KeepAlive = false;
        using (var stream = request.GetRequestStream())
            stream.Write(body, 0, body.Length);
        using (var response = (HttpWebResponse)request.GetResponse())
        {
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 1024L)
                throw new IOException("Statistics response");
            using (var stream = response.GetResponseStream())
            {
                // One byte more than the allowed 1024, so an oversized body is still caught when
                // ContentLength is unknown (-1).
                var raw = new byte[1025];
                var used = 0;
                while (used < raw.Length)
                {
                    var count = stream.Read(raw, used, raw.Length - used);
                    if (count == 0)
                        break;
                    used += count;
                }
                if (used > 1024)
                    throw new IOException("Statistics response size");
                object okText;
                var decoded = AccountJson.Decode(Crypto.Slice(raw, 0, used));
                if (!decoded.TryGetValue("ok", out okText) || !(okText is bool) || !(bool)okText)
                    throw new IOException("Statistics not acknowledged");
            }
        }
        lock (gate)
            foreach (var entry in closed)
                entries.Remove(entry);
        LastResult = "ok";
    }

    /// <summary>
    /// Reads stopping and the pending count under the lock, then sends when ready and there are
    /// entries, metadata is due, or this is the final pass. Any exception is recorded only as its
    /// type name in LastResult, and the loop goes on. The wait is 5 seconds with entries and 10
    /// without, and wake cuts it short.
    /// </summary>
    private void Run()
    {
        while (true)
        {
            bool final;
            int pending;
            lock (gate) { final = stopping; pending = entries.Count; }
            try
            {
                var isReady = ready();
                if (isReady || (final && wasReady))
                    if (pending > 0 || epoch() >= nextMetadata || final)
                    {
                        // wasReady is set before Send, so it stays true even if this send throws.
                        // nextMetadata moves only after a send succeeds.
                        wasReady = true;
                        Send();
                        nextMetadata = epoch() + 60L;
                    }
            }
            catch (Exception error)
            {
                LastResult = error.GetType().Name;
            }
            if (final)
                return;
            wake.WaitOne(pending > 0 ? 5000 : 10000);
        }
    }

    /// <summary>
    /// Marks open entries closed so the final report shows them as ended, sets stopping so Begin
    /// refuses new entries, then waits up to 5 seconds for the worker's last pass. A second call
    /// returns at once.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (stopping)
                return;
            foreach (var entry in entries)
                if (!entry.Closed)
                {
                    entry.Elapsed = entry.Clock.ElapsedMilliseconds / 1000L;
                    entry.Closed = true;
                }
            stopping = true;
        }
        wake.Set();
        worker.Join(5000);
    }
}
