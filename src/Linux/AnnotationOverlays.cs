/*
 * Shows native on-screen annotation overlays for up to four incoming peers that expose annotation
 * state, with one overlay handle per peer. Attach subscribes to each peer's change and end events,
 * which post Update or Remove onto the UI thread, the same thread as the timer. A 200 ms timer
 * re-runs Update on every entry, so an overlay is hidden once its display time runs out even when
 * no change arrives. Each entry remembers which state revision it last showed and which it last
 * hid. A revision is drawn once and, once hidden, stays hidden until a newer revision arrives.
 */
using Avalonia.Threading;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

internal sealed class AnnotationOverlays : IDisposable
{
    private const string Library = "soldelin-platform";
    [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "RuAnnotationOpen")]
    private static extern nint RuAnnotationOpen();
    [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "RuAnnotationShow")]
    private static extern int RuAnnotationShow(nint handle, int x, int y, int width, int height,
        int kind, int x1, int y1, int x2, int y2);
    [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "RuAnnotationHide")]
    private static extern void RuAnnotationHide(nint handle);
    [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "RuAnnotationClose")]
    private static extern void RuAnnotationClose(nint handle);
    private readonly Runtime runtime;
    private readonly Dictionary<IIncomingPeer, Entry> entries = [];
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private bool disposed;

    internal AnnotationOverlays(Runtime runtime)
    {
        this.runtime = runtime;
        timer.Tick += (_, _) =>
        {
            // Iterates over a copy because Update can call Remove, which changes the dictionary
            // during the loop.
            foreach (var entry in new List<Entry>(entries.Values))
                Update(entry);
        };
    }

    internal void Attach(IIncomingPeer peer)
    {
        // Rejects a peer that lacks annotation support, is already tracked, is inactive or would
        // exceed four overlays, and does nothing after disposal.
        if (disposed || peer is not IAnnotationPeer source || entries.ContainsKey(peer)
            || entries.Count >= 4 || !peer.Active) return;
        var entry = new Entry { Peer = peer, Source = source };
        // The delegates are stored on the entry so that Remove can unsubscribe the exact same
        // instances.
        entry.Changed = () => Dispatcher.UIThread.Post(() => Update(entry));
        entry.Ended = _ => Dispatcher.UIThread.Post(() => Remove(peer));
        entries.Add(peer, entry);
        source.AnnotationChanged += entry.Changed;
        peer.Ended += entry.Ended;
        timer.Start();
        Update(entry);
    }

    private void Update(Entry entry)
    {
        // A posted update can arrive after its entry was removed or the object was disposed, and
        // is dropped then.
        if (disposed || !entries.ContainsKey(entry.Peer)) return;
        if (!entry.Peer.Active) { Remove(entry.Peer); return; }
        var state = entry.Source.AnnotationState;
        // Hides the overlay when there is nothing to show, when this revision was already hidden,
        // or when the shown revision has passed its deadline. Recording Hidden stops later ticks
        // from redrawing it. A new entry starts with Hidden at 0, so a revision of 0 counts as
        // already hidden.
        if (!runtime.OwnerDesktopAvailable || state.Shape == null ||
            entry.Hidden == state.Revision ||
            (entry.Revision == state.Revision &&
             Environment.TickCount64 >= entry.Deadline))
        {
            if (entry.Handle != nint.Zero) RuAnnotationHide(entry.Handle);
            entry.Hidden = state.Revision;
            return;
        }
        // This revision is already showing and still within its time, so nothing is redrawn.
        if (entry.Revision == state.Revision) return;
        try
        {
            var bounds = ConsoleCapture.AnnotationBounds(state);
            if (entry.Handle == nint.Zero) entry.Handle = RuAnnotationOpen();
            // The revision is left unrecorded here, so the next tick or change retries opening.
            if (entry.Handle == nint.Zero) return;
            var shape = state.Shape;
            int result = RuAnnotationShow(entry.Handle, (int)bounds.X, (int)bounds.Y,
                (int)bounds.Width, (int)bounds.Height, (int)shape.Kind,
                shape.X1, shape.Y1, shape.X2, shape.Y2);
            if (result != 1) throw new IOException("Подсказка недоступна.");
            entry.Revision = state.Revision;
            // For example, 3000 ms remaining at tick 10000 gives a deadline of 13000, and the
            // first timer tick at or after 13000 hides the overlay.
            entry.Deadline = Environment.TickCount64 + state.RemainingMilliseconds;
        }
        catch (Exception exception) when (exception is IOException or DllNotFoundException
            or EntryPointNotFoundException)
        {
            // A failed show marks this revision hidden so the timer does not retry it every 200
            // ms, while a newer revision tries again.
            if (entry.Handle != nint.Zero) RuAnnotationHide(entry.Handle);
            entry.Hidden = state.Revision;
        }
    }

    private void Remove(IIncomingPeer peer)
    {
        if (!entries.Remove(peer, out var entry)) return;
        entry.Source.AnnotationChanged -= entry.Changed;
        peer.Ended -= entry.Ended;
        if (entry.Handle != nint.Zero) RuAnnotationClose(entry.Handle);
        if (entries.Count == 0) timer.Stop();
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set before removing entries, so updates already posted to the dispatcher return early.
        disposed = true;
        timer.Stop();
        foreach (var peer in new List<IIncomingPeer>(entries.Keys))
            Remove(peer);
    }

    private sealed class Entry
    {
        internal IIncomingPeer Peer = null!;
        internal IAnnotationPeer Source = null!;
        internal nint Handle;
        internal ulong Revision;
        internal ulong Hidden;
        internal long Deadline;
        internal Action Changed = null!;
        internal Action<string> Ended = null!;
    }
}
