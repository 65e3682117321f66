/*
 * Validates the display and desktop metadata sent in a login response, turns access grants into a
 * consistent set of rights, and runs the lifecycle of one remote-desktop session. DesktopMonitor
 * and DesktopInfo check bounds when they are built, and DesktopInfo writes them to Wire messages
 * and reads them back. DesktopSession starts a background worker that runs the subclass's Execute
 * and registers each tracked TlsChannel so Dispose can close them all together. An authentication
 * deadline disposes the session unless Ready runs first. After Ready, a heartbeat timer sends
 * probes, and Common turns their echoes into round-trip samples.
 */
namespace SoldeLin.Compatibility;

using System;
using System.IO;
using System.Threading;

public sealed class AccessDecision
{
    public readonly bool View, Control, Audio, Clipboard, Recording, Files, WriteFiles;
    public readonly string FileRoot, Refusal;
    public AccessDecision(bool view, bool control = false, bool audio = false, bool clipboard = false, bool recording = false, bool files = false, string fileRoot = null, bool writeFiles = false, string refusal = null)
    {
        View = view;
        // Control, Audio, Clipboard and Recording are false unless view is granted, so view=false
        // with control=true gives Control=false. Files does not depend on view, and WriteFiles is
        // true only when Files is.
        Control = view && control;
        Audio = view && audio;
        Clipboard = view && clipboard;
        Recording = view && recording;
        Files = files;
        WriteFiles = files && writeFiles;
        FileRoot = fileRoot;
        Refusal = refusal;
    }
}

/// <summary>One captured display in host coordinates.</summary>
public sealed class DesktopMonitor
{
    public readonly int X, Y, Width, Height;
    public readonly bool CursorEmbedded;
    public DesktopMonitor(int x, int y, int width, int height, bool cursorEmbedded = false)
    {
        // Each side may be at most 16384 and the area at most 33554432 pixels, so 8192x4096 passes
        // exactly and 16384x4096 is rejected.
        if (width < 1 || height < 1 || width > 16384 || height > 16384 || (long)width * height > 33554432L)
            throw new InvalidDataException("Monitor bounds");
        X = x; Y = y; Width = width; Height = height; CursorEmbedded = cursorEmbedded;
    }
}

/// <summary>Presentation metadata and monitor array carried by LoginResponse.</summary>
public sealed class DesktopInfo
{
    public readonly string User, Host, Platform;
    public readonly int Current;
    private readonly DesktopMonitor[] monitors;
    /// <summary>
    /// Returns a copy, and the constructor stores a copy too, so callers cannot change the stored
    /// monitor list.
    /// </summary>
    public DesktopMonitor[] Monitors { get { return (DesktopMonitor[])monitors.Clone(); } }
    public DesktopInfo(string user, string host, string platform, DesktopMonitor[] monitors, int current = 0)
    {
        // One to 32 monitors are allowed, and current must index one of them.
        if (user == null || host == null || platform == null || user.Length > 128 || host.Length > 128 ||
            platform.Length > 32 || monitors == null || monitors.Length < 1 || monitors.Length > 32 ||
            current < 0 || current >= monitors.Length) throw new InvalidDataException("Desktop info bounds");
        foreach (DesktopMonitor monitor in monitors) if (monitor == null) throw new InvalidDataException("Missing monitor");
        User = user; Host = host; Platform = platform;
        this.monitors = (DesktopMonitor[])monitors.Clone(); Current = current;
    }
    /// <summary>
    /// Nests the info inside field 2 of an outer field 8. File clipboard is sent as 3 when writing
    /// is allowed and as 1 for read only, and it is left out when fileClipboard is false.
    /// </summary>
    internal byte[] LoginResponse(VideoCapabilities encoders = null, bool sas = false, bool fileClipboard = false, bool fileClipboardWrite = false, bool annotations = false)
    {
        var info = new Wire.Writer().Text(1, User).Text(2, Host).Text(3, Platform).Number(5, (uint)Current)
            .Number(6, (uint)(sas ? 1 : 0)).Text(7, "1.5.0");
        if (fileClipboard) info.Number(64, (uint)(fileClipboardWrite ? 3 : 1));
        if (annotations) info.Number(66, 1);
        // Encoder support goes in a child message, H264 as field 1 and Vp8 as field 3, each 0 or
        // 1.
        if (encoders != null) info.Message(10, new Wire.Writer().Number(1, (uint)(encoders.Supports(VideoKind.H264) ? 1 : 0)).Number(3, (uint)(encoders.Supports(VideoKind.Vp8) ? 1 : 0)));
        foreach (DesktopMonitor monitor in monitors)
            info.Message(4, new Wire.Writer().Signed(1, monitor.X).Signed(2, monitor.Y)
                .Number(3, (uint)monitor.Width).Number(4, (uint)monitor.Height).Text(5, Host).Number(6, 1).Number(7, (uint)(monitor.CursorEmbedded ? 1 : 0)));
        return new Wire.Writer().Message(8, new Wire.Writer().Message(2, info)).ToArray();
    }
    /// <summary>
    /// Only field-4 entries become monitors; fields 1, 2, 3 and 5 give the text and the current
    /// index.
    /// </summary>
    internal static DesktopInfo Parse(Wire.Reader info)
    {
        var monitors = new System.Collections.Generic.List<DesktopMonitor>();
        foreach (Wire.Field field in info.Fields)
        {
            if (field.Id != 4) continue;
            // Caps the count at 32 while reading, so an oversized list fails before more entries
            // are parsed.
            if (field.Type != Wire.Type.Bytes || monitors.Count >= 32) throw new InvalidDataException("Monitor count");
            var r = new Wire.Reader(field.Data);
            r.Unique(3, 0); r.Unique(4, 0);
            ulong w = r.Number(3), h = r.Number(4);
            // Checks the value as ulong before the int cast, because an unchecked cast of
            // 4294967396 would wrap to 100 and pass.
            if (w > 16384 || h > 16384) throw new InvalidDataException("Monitor dimensions");
            monitors.Add(new DesktopMonitor(r.Signed(1), r.Signed(2), (int)w, (int)h, r.Number(7) != 0));
        }
        ulong current = info.Number(5);
        // Rejected here before the cast; the constructor then also requires it to be below the
        // monitor count, and it throws when no monitors were read.
        if (current >= 32) throw new InvalidDataException("Monitor index");
        return new DesktopInfo(info.Text(1), info.Text(2), info.Text(3), monitors.ToArray(), (int)current);
    }
}

/// <summary>Lifecycle owner for one authenticated remote-desktop relationship.</summary>
public abstract class DesktopSession : IDisposable
{
    protected TlsChannel peer;
    protected volatile bool active;
    /// <summary>
    /// Both are 0/1 flags that change only through Interlocked, so Start and Dispose act once each.
    /// </summary>
    private int closed, started;
    private Exception externalFault;
    protected readonly ManualResetEvent stopped = new ManualResetEvent(false);
    private System.Threading.Thread worker;
    private System.Threading.Timer heartbeat, authenticationDeadline;
    private readonly object channelsGate = new object();
    private readonly System.Collections.Generic.List<TlsChannel> channels =
        new System.Collections.Generic.List<TlsChannel>();
    /// <summary>
    /// lastProbe holds the Stopwatch timestamp of the unanswered heartbeat, or 0 when none is
    /// pending; roundTripAt is the timestamp of the last accepted sample.
    /// </summary>
    private long lastProbe, roundTrip, roundTripAt;

    /// <summary>Last successful heartbeat round trip in milliseconds.</summary>
    public long RoundTripMilliseconds { get { return System.Threading.Interlocked.Read(ref roundTrip); } }

    /// <summary>Monotonic timestamp of the last successful heartbeat round-trip sample.</summary>
    public long RoundTripSampleTimestamp { get { return System.Threading.Interlocked.Read(ref roundTripAt); } }

    /// <summary>Monotonic elapsed time of a heartbeat still waiting for its echo.</summary>
    public long PendingRoundTripMilliseconds {
        get {
            long sent = System.Threading.Interlocked.Read(ref lastProbe), now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (!Active || sent <= 0 || now < sent) return 0;
            // Converts ticks to milliseconds; with Frequency 10000000, 25000000 elapsed ticks give
            // 2500.
            return (now - sent) * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }
    }

    /// <summary>
    /// Runs on the worker thread; any exception it throws is reported through Faulted and then ends
    /// the session.
    /// </summary>
    protected abstract void Execute();

    /// <summary>
    /// Restarts the one-shot countdown at 100 seconds from now.
    /// </summary>
    protected void RenewAuthenticationDeadline()
    {
        lock (channelsGate)
            if (authenticationDeadline != null && !IsClosed) authenticationDeadline.Change(100000, -1);
    }

    public event Action Connected;
    public event Action<string> Ended;
    public event Action<Exception> Faulted;

    /// <summary>
    /// True only after Ready and before Dispose.
    /// </summary>
    public bool Active { get { return active && !IsClosed; } }
    protected bool IsClosed { get { return Volatile.Read(ref closed) != 0; } }

    /// <summary>Open an authenticated channel and register it for coordinated teardown.</summary>
    protected TlsChannel Open(TlsRoute route)
    {
        // Passes Track as the callback, so channels opened this way join the teardown list.
        return TlsChannel.Open(route, 8000, Track);
    }

    protected void Track(TlsChannel channel)
    {
        lock (channelsGate)
        {
            // A channel that arrives after close is disposed at once, so it is never left outside
            // the list that Dispose clears.
            if (IsClosed) { channel.Dispose(); throw new OperationCanceledException(); }
            channels.Add(channel);
        }
    }

    /// <summary>Wait for a local UI decision without permitting an indefinite authentication stall.</summary>
    protected T Await<T>(System.Threading.Tasks.Task<T> task)
    {
        if (task == null) throw new OperationCanceledException("No local decision");
        // Index 0 means the task finished and index 1 means the session stopped; the wait gives up
        // after 60 seconds.
        int index = WaitHandle.WaitAny(new WaitHandle[] { ((IAsyncResult)task).AsyncWaitHandle, stopped }, 60000);
        if (index == WaitHandle.WaitTimeout) throw new TimeoutException("Local decision deadline");
        if (index != 0) throw new OperationCanceledException("Local decision cancelled");
        // WaitAny reports the lowest signaled index, so a finished task can hide a concurrent
        // close; this check catches that.
        if (IsClosed) throw new OperationCanceledException();
        // Rethrows the task's own exception if it failed.
        return task.GetAwaiter().GetResult();
    }

    public void Start()
    {
        // A second call, or a call after Dispose, throws.
        if (Interlocked.CompareExchange(ref started, 1, 0) != 0 || IsClosed)
            throw new InvalidOperationException("Session lifecycle");
        // If Ready has not made the session active within 180 seconds, the session disposes
        // itself.
        authenticationDeadline = new System.Threading.Timer(_ => { if (!Active) Dispose(); }, null, 180000, Timeout.Infinite);
        worker = new System.Threading.Thread(delegate ()
        {
            string reason = "Session ended";
            try { Execute(); }
            catch (Exception error)
            {
                // An error stored by Abort wins, so the reported cause is the ownership loss and
                // not the secondary failure from torn-down channels; only the type name becomes
                // the end reason.
                Exception cause = externalFault ?? error;
                reason = cause.GetType().Name;
                Action<Exception> fault = Faulted;
                // Handler exceptions are swallowed so that Dispose and Ended in finally still run.
                if (fault != null) try { fault(cause); } catch { }
            }
            finally
            {
                // Disposes before raising Ended, so Ended handlers already see a closed session.
                Dispose();
                Action<string> ended = Ended;
                if (ended != null) try { ended(reason); } catch { }
            }
        }) { IsBackground = true, Name = "SoldeLin peer" };
        worker.Start();
    }

    /// <summary>Destroy the lifecycle and surface an external ownership loss as the worker outcome.</summary>
    public void Abort(Exception error)
    {
        if (error == null) throw new ArgumentNullException("error");
        // Only the first Abort error is kept.
        Interlocked.CompareExchange(ref externalFault, error, null);
        Dispose();
    }
    protected void KeepAlive(bool host)
    {
        lock (channelsGate)
        {
            if (IsClosed) throw new OperationCanceledException();
            // At most one heartbeat timer exists per session.
            if (heartbeat != null) return;
            heartbeat = new System.Threading.Timer(delegate (object _)
            {
                try
                {
                    if (IsClosed) return;
                    // An unanswered probe is resent with its original timestamp, so the pending
                    // time keeps counting from the first send; CompareExchange stores a new one
                    // only while the slot is still 0.
                    long probe = Interlocked.Read(ref lastProbe);
                    if (probe == 0)
                    {
                        long now = System.Diagnostics.Stopwatch.GetTimestamp();
                        long current = Interlocked.CompareExchange(ref lastProbe, now, 0);
                        probe = current == 0 ? now : current;
                    }
                    Wire.Writer c = new Wire.Writer().Number(1, (ulong)probe);
                    // The non-host marks its probes with field 2, which is how Common tells a
                    // peer's probe from an echo of its own.
                    if (!host) c.Number(2, 1);
                    peer.Send(new Wire.Writer().Message(5, c).ToArray());
                }
                catch { Dispose(); }
            }, null, 3000, 3000);
        }
    }

    /// <summary>Seal the negotiated channel and publish only the common peer lifecycle.</summary>
    protected void Ready(bool host)
    {
        // The order matters: active is set before the deadline timer is disposed, so a deadline
        // firing in between sees an active session and does not close it.
        if (IsClosed) throw new OperationCanceledException();
        active = true;
        System.Threading.Timer deadline = authenticationDeadline;
        if (deadline != null) deadline.Dispose();
        peer.Timeout(30000);
        KeepAlive(host);
        Action ready = Connected;
        // Connected is raised on the calling thread, so a handler exception propagates into the
        // caller.
        if (ready != null) ready();
    }

    protected bool Common(Wire.Reader packet, bool host)
    {
        if (packet.Has(5))
        {
            packet.Unique(5, Wire.Type.Bytes);
            Wire.Reader heartbeat = packet.Child(5);
            // Probes from the other side are echoed back with their raw bytes; anything else is
            // treated as the echo of this side's own probe.
            if (host ? heartbeat.Number(2) != 0 : heartbeat.Number(2) == 0) peer.Send(new Wire.Writer().Bytes(5, packet.Bytes(5)).ToArray());
            else {
                long sent = Interlocked.Read(ref lastProbe), now = System.Diagnostics.Stopwatch.GetTimestamp();
                // Only an echo carrying the current timestamp counts, and clearing lastProbe makes
                // the next tick send a fresh probe.
                if (sent > 0 && (long)heartbeat.Number(1) == sent && now >= sent) {
                    long elapsed = (now - sent) * 1000 / System.Diagnostics.Stopwatch.Frequency;
                    Interlocked.CompareExchange(ref lastProbe, 0, sent);
                    // Samples over 30 seconds are dropped, and 0 ms is stored as 1.
                    if (elapsed <= 30000) { Interlocked.Exchange(ref roundTrip, Math.Max(1, elapsed)); Interlocked.Exchange(ref roundTripAt, now); }
                }
            }
            return true;
        }
        if (packet.Has(19)) {
            Wire.Reader close = packet.Child(19);
            // Any other close message returns false so the caller can handle it.
            if (close.Has(9) || close.Number(17) != 0) { Dispose(); return true; }
        }
        return false;
    }

    /// <summary>Release host-exclusive resources.</summary>
    protected virtual void Revoke() { }

    public void Dispose()
    {
        // Only the first call tears down; later calls from timers, Abort, Common or the worker
        // return at once.
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        active = false;
        // Setting stopped releases any Await that is still waiting.
        stopped.Set();
        Revoke();
        System.Threading.Timer pending = authenticationDeadline;
        if (pending != null) pending.Dispose();
        lock (channelsGate)
        {
            // Heartbeat is cleared under the lock, the same lock KeepAlive uses, so KeepAlive sees
            // the closed flag and cannot create a timer after teardown.
            System.Threading.Timer currentHeartbeat = heartbeat; heartbeat = null;
            if (currentHeartbeat != null) currentHeartbeat.Dispose();
            foreach (TlsChannel channel in channels) channel.Dispose();
            channels.Clear();
        }
    }

    /// <summary>Block until the owned worker has retired its peer and platform resources.</summary>
    public bool WaitStopped(int milliseconds)
    {
        System.Threading.Thread thread = worker;
        // Returns true at once if Start never created a worker.
        return thread == null || thread.Join(milliseconds);
    }
}
