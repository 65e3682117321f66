/*
 * Connects the local file clipboard with remote peers in both directions. Local paths, read from
 * Wayland or from the toolkit clipboard, are published to each attached peer that may send. A
 * remote offer chosen through a peer's transfer is claimed on a native handle, and Read, the
 * native callback, downloads the files on demand and returns their file URIs. Selected peer, offer
 * and download cancellation are guarded by gate; the lazily built view and the offer and peer it
 * was built for are guarded by viewGate, which is taken first wherever both are held.
 */
namespace SoldeLin.Linux;

using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal sealed partial class ClipboardFilesManager : IDisposable
{
    private const string Library = "soldelin-platform";
    /// <summary>
    /// Raw bytes of this clipboard type are a verb line followed by the URI list; PollCore uses it
    /// when the toolkit returns no files.
    /// </summary>
    private static readonly Avalonia.Input.DataFormat<byte[]> CopiedFiles = Avalonia.Input.DataFormat.CreateBytesPlatformFormat("x-special/gnome-copied-files");
    /// <summary>
    /// Counts instances holding an open native handle: the constructor increments it and Dispose
    /// decrements it, so Available stays true while any instance is ready.
    /// </summary>
    private static int available;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ReadUris(IntPtr state, IntPtr buffer, int capacity);
    private readonly Window owner;
    private readonly Runtime runtime;
    private readonly Action<string> notice;
    /// <summary>
    /// The delegate is stored in a field because native code holds its function pointer;
    /// GC.KeepAlive in Dispose keeps it reachable until the handle is closed.
    /// </summary>
    private readonly ReadUris callback;
    private readonly Dictionary<object, Peer> peers = new();
    private readonly object gate = new();
    private IntPtr handle;
    private Peer? selected;
    private ClipboardFileOffer? offer;
    private CancellationTokenSource? download;
    private ClipboardFileView? view;
    private readonly object viewGate = new();
    private bool closed;
    /// <summary>
    /// Newline-joined paths last published to peers; an identical set is not published again.
    /// </summary>
    private string localSignature = "";
    /// <summary>
    /// Last value read from the native stamp; a poll without force returns early while the stamp is
    /// unchanged.
    /// </summary>
    private ulong stamp;
    private Task? localPoll;
    /// <summary>
    /// Environment.TickCount64 deadline that limits Wayland reads to one every 1500 ms unless
    /// forced.
    /// </summary>
    private long nextWaylandPoll;
    /// <summary>
    /// True when the last Wayland read returned paths. A later read with no paths then cancels
    /// local publications.
    /// </summary>
    private bool nativeSelectionKnown;
    /// <summary>
    /// Records which offer and peer the current view was built for, so a change of either makes it
    /// stale.
    /// </summary>
    private ClipboardFileOffer? viewOffer;
    private Peer? viewPeer;

    /// <summary>
    /// Wraps one session's transfer together with its permission checks. Received and Ended keep
    /// the exact delegate instances so Detach can unsubscribe them.
    /// </summary>
    internal sealed class Peer : IDisposable
    {
        internal readonly ClipboardFileTransfer Transfer;
        internal readonly Func<bool> MaySend;
        internal readonly Func<bool> MayReceive;
        /// <summary>
        /// Task of the latest publish to this peer; BeforePaste awaits it.
        /// </summary>
        internal Task? Publication;
        internal Action<byte[]>? Received;
        internal Action<string>? Ended;
        internal Action? Detach;

        internal Peer(
            Action<byte[]> send,
            Func<bool> maySend,
            Func<bool> mayReceive,
            Func<string, string>? validate)
        {
            MaySend = maySend;
            MayReceive = mayReceive;
            Transfer = new ClipboardFileTransfer(send, maySend, mayReceive, validate);
        }

        /// <summary>
        /// Unsubscribing before disposing the transfer stops further packets from reaching it.
        /// Clearing Detach keeps a second Dispose from unsubscribing again.
        /// </summary>
        public void Dispose()
        {
            Detach?.Invoke();
            Detach = null;
            Transfer.Dispose();
        }
    }

    [DllImport(Library)]
    private static extern int RuFileClipboardPrepare();

    [DllImport(Library)]
    private static extern IntPtr RuFileClipboardOpen(ReadUris callback, IntPtr state);

    [DllImport(Library)]
    private static extern int RuFileClipboardOffer(IntPtr handle);

    [DllImport(Library)]
    private static extern int RuFileClipboardOwns(IntPtr handle);

    [DllImport(Library)]
    private static extern ulong RuFileClipboardStamp(IntPtr handle);

    [DllImport(Library)]
    private static extern void RuFileClipboardClear(IntPtr handle);

    [DllImport(Library)]
    private static extern void RuFileClipboardClose(IntPtr handle);

    internal static bool Available => Volatile.Read(ref available) > 0;

    /// <summary>
    /// Calls the native preparation step only when DISPLAY is set; a missing library or entry point
    /// is ignored.
    /// </summary>
    internal static void PreparePlatform()
    {
        try
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                _ = RuFileClipboardPrepare();
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    internal bool Ready => handle != IntPtr.Zero;

    /// <summary>
    /// When the library or entry point is missing, handle stays zero, Ready is false and the file
    /// clipboard UI is switched off.
    /// </summary>
    internal ClipboardFilesManager(Window owner, Runtime runtime, Action<string> notice)
    {
        this.owner = owner;
        this.runtime = runtime;
        this.notice = notice;
        callback = Read;
        try { handle = RuFileClipboardOpen(callback, IntPtr.Zero); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        if (Ready)
        {
            _ = Interlocked.Increment(ref available);
            // Taking the stamp now means an unforced first poll does not treat the clipboard's
            // existing content as new.
            stamp = RuFileClipboardStamp(handle);
            ClipboardCache.RecoverOnce();
        }
        runtime.SetFileClipboardUi(Ready);
    }

    internal void Attach(IIncomingPeer incoming)
    {
        // Ignores sources that are not file clipboard peers, sessions already attached, and any
        // session beyond the twelfth.
        if (!Ready || closed || incoming is not IFileClipboardPeer source
            || peers.ContainsKey(incoming) || peers.Count >= 12) return;
        // Receiving requires everything sending does plus AllowFileWrite. Incoming paths are
        // resolved under runtime.FilesRoot.
        var peer = new Peer(
            bytes => source.SendFileClipboard(bytes),
            () => source.FileClipboardEnabled && runtime.OwnerDesktopAvailable
                && runtime.AccessPolicy.AllowFiles,
            () => source.FileClipboardEnabled && runtime.OwnerDesktopAvailable
                && runtime.AccessPolicy.AllowFiles && runtime.AccessPolicy.AllowFileWrite,
            path => new SharedFiles(runtime.FilesRoot).Resolve(path, false));
        peer.Received = bytes => Receive(peer, bytes);
        // Removal is posted to the UI thread because peers is a plain dictionary with no lock.
        peer.Ended = _ => Avalonia.Threading.Dispatcher.UIThread.Post(() => Remove(incoming));
        Register(incoming, peer);
        source.FileClipboard += peer.Received;
        incoming.Ended += peer.Ended;
        peer.Detach = () =>
        {
            source.FileClipboard -= peer.Received;
            incoming.Ended -= peer.Ended;
        };
    }

    internal void Attach(ViewerDesktopSession session)
    {
        // Viewer sessions pass no validator, so their transfer gets null for path resolution.
        if (!Ready || closed || peers.ContainsKey(session) || peers.Count >= 12) return;
        var peer = new Peer(
            session.SendFileClipboard,
            () => runtime.OwnerDesktopAvailable && session.CanSendClipboardFiles,
            () => runtime.OwnerDesktopAvailable && session.FileClipboardEnabled,
            null);
        peer.Received = bytes => Receive(peer, bytes);
        peer.Ended = _ => Avalonia.Threading.Dispatcher.UIThread.Post(() => Remove(session));
        Register(session, peer);
        session.FileClipboard += peer.Received;
        session.Ended += peer.Ended;
        peer.Detach = () =>
        {
            session.FileClipboard -= peer.Received;
            session.Ended -= peer.Ended;
        };
    }

    private void Register(object key, Peer peer)
    {
        peers.Add(key, peer);
        // This subscription is not undone by Detach; it lives as long as the transfer.
        peer.Transfer.Offered += value => Select(peer, value);
    }

    /// <summary>
    /// Runs on the thread pool because ReadCore can hold viewGate during a whole download.
    /// Staleness is rechecked under gate, so a view already rebuilt for the current offer and peer
    /// survives.
    /// </summary>
    private void RetireOldView() =>
        _ = Task.Run(() =>
        {
            lock (viewGate)
            {
                bool stale;
                lock (gate) stale = closed || !ReferenceEquals(offer, viewOffer)
                    || !ReferenceEquals(selected, viewPeer);
                if (!stale) return;
                view?.Dispose();
                view = null;
                viewOffer = null;
                viewPeer = null;
            }
        });

    /// <summary>
    /// Cancels any earlier download and claims the native selection for the new offer. If the offer
    /// call does not return 1, the selection is cleared and the remote side is told to cancel. The
    /// acknowledgement is sent after gate is released.
    /// </summary>
    private void Select(Peer peer, ClipboardFileOffer value)
    {
        if (closed || !Ready || !peer.MayReceive()) return;
        lock (gate)
        {
            download?.Cancel();
            download?.Dispose();
            selected = peer;
            offer = value;
            download = new CancellationTokenSource();
            if (RuFileClipboardOffer(handle) != 1)
            {
                selected = null;
                offer = null;
                peer.Transfer.CancelRemote();
                return;
            }
        }
        RetireOldView();
        peer.Transfer.Acknowledge(value);
    }

    /// <summary>
    /// Exceptions must not cross into native code, so every failure returns 0 bytes. The user is
    /// told unless the manager is closed.
    /// </summary>
    private int Read(IntPtr unused, IntPtr buffer, int capacity)
    {
        try { return ReadCore(buffer, capacity); }
        catch (Exception error)
        {
            if (runtime.Config.Routes.Registration.Laboratory)
                Console.Error.WriteLine("FILE_CLIPBOARD " + error);
            if (!closed)
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    notice("Не удалось получить файлы: " + error.Message));
            return 0;
        }
    }

    /// <summary>
    /// Runs on the session's network thread. A malformed or unreadable packet is reported to the
    /// user and dropped.
    /// </summary>
    private void Receive(Peer peer, byte[] bytes)
    {
        try { peer.Transfer.Receive(bytes); }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            if (!closed)
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    notice("Не удалось получить файлы: " + error.Message));
        }
    }

    /// <summary>Downloads the offer into the cache and returns its top-level paths.</summary>
    private string[] Download(Peer peer, ClipboardFileOffer offer, CancellationToken cancellation)
        => peer.Transfer.Materialize(offer, cancellation);

    /// <summary>
    /// Snapshots peer, offer and token under gate, then reuses or builds the view under viewGate.
    /// Current() rechecks that snapshot against live state before and after each slow step, so a
    /// newer selection or cancellation makes the call give up.
    /// </summary>
    private int ReadCore(IntPtr buffer, int capacity)
    {
        Peer peer;
        ClipboardFileOffer value;
        CancellationToken cancellation;
        lock (gate)
        {
            if (closed || selected is null || offer is null || !selected.MayReceive())
                return 0;
            peer = selected;
            value = offer;
            cancellation = download!.Token;
        }
        lock (viewGate)
        {
            bool Current()
            {
                lock (gate)
                    return !closed && ReferenceEquals(selected, peer)
                        && ReferenceEquals(offer, value)
                        && !cancellation.IsCancellationRequested
                        && peer.MayReceive() && peer.Transfer.HasRemoteOffer(value);
            }
            if (!Current()) return 0;
            // A view built for another offer or peer is disposed and replaced.
            if (view is null || !ReferenceEquals(viewOffer, value)
                || !ReferenceEquals(viewPeer, peer))
            {
                view?.Dispose();
                view = null;
                // ExecutionAndPublication makes concurrent chunk reads share one download rather
                // than starting several.
                var materialized = new Lazy<string[]>(
                    () => Download(peer, value, cancellation),
                    LazyThreadSafetyMode.ExecutionAndPublication);
                view = new ClipboardFileView(
                    value,
                    Current,
                    (index, offset, count) =>
                    {
                        if (!Current()) throw new OperationCanceledException();
                        string[] paths = materialized.Value;
                        if (!Current()) throw new OperationCanceledException();
                        // Each entry is located beside the first materialized path, under the
                        // entry's name.
                        string file = SoldeLin.Client.ClipboardFileTransfer.Destination(
                            Path.GetDirectoryName(paths[0])!, value.Entries[index].Name);
                        Profile.RejectLink(file);
                        // A size that differs from the offered entry means the cached file changed
                        // after download, so the read fails.
                        if (new FileInfo(file).Length != value.Entries[index].Size)
                            throw new IOException("Скопированный файл изменился.");
                        // The chunk is clipped to the end of the file: for size 100, offset 90 and
                        // count 64, 10 bytes are read.
                        byte[] bytes = new byte[
                            (int)Math.Min(count, value.Entries[index].Size - offset)];
                        using var input = new FileStream(file, FileMode.Open,
                            FileAccess.Read, FileShare.Read);
                        input.Position = offset;
                        input.ReadExactly(bytes);
                        if (!Current()) throw new OperationCanceledException();
                        return bytes;
                    });
                viewOffer = value;
                viewPeer = peer;
            }
            if (!view.Ready) throw new IOException("Скопируйте файлы на удалённом компьютере ещё раз.");
            string listing = string.Join("\r\n",
                view.Paths.Select(path => new Uri(path).AbsoluteUri)) + "\r\n";
            // An encoder set to throw on invalid input turns bad text into an exception rather
            // than replacement characters.
            byte[] bytes = new System.Text.UTF8Encoding(false, true).GetBytes(listing);
            if (!Current()) return 0;
            // An empty listing, or one larger than the native buffer, throws; Read then returns 0
            // and reports the message.
            if (bytes.Length < 1 || bytes.Length > capacity)
                throw new IOException("Слишком много файлов для буфера. Используйте окно «Передать файлы».");
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return bytes.Length;
        }
    }

    /// <summary>
    /// A poll already running is returned as is, so its force setting applies and the caller's is
    /// not used.
    /// </summary>
    internal Task PollLocal(bool force = false)
    {
        if (closed || !Ready) return Task.CompletedTask;
        if (localPoll is not null && !localPoll.IsCompleted) return localPoll;
        return localPoll = PollCore(force);
    }

    private async Task PollCore(bool force)
    {
        string[]? paths = null;
        bool native = false;
        // While Wayland last reported files and the throttle has not expired, an unforced poll
        // does nothing.
        if (WaylandFileClipboard.Available
            && !force && nativeSelectionKnown && Environment.TickCount64 < nextWaylandPoll) return;
        // Wayland is read only while at least one peer may send.
        if (WaylandFileClipboard.Available && peers.Values.Any(peer => peer.MaySend())
            && (force || Environment.TickCount64 >= nextWaylandPoll))
        {
            nextWaylandPoll = Environment.TickCount64 + 1500;
            bool previous = nativeSelectionKnown;
            paths = await WaylandFileClipboard.Read();
            if (closed || !peers.Values.Any(peer => peer.MaySend())) return;
            native = nativeSelectionKnown = paths is not null;
            // Files were there before and are gone now: local publications are cancelled and the
            // signature is cleared so the same files are published again if they return.
            if (previous && !native)
            {
                foreach (Peer peer in peers.Values.ToArray()) peer.Transfer.CancelLocal(null);
                localSignature = "";
                return;
            }
            if (native)
            {
                lock (viewGate)
                {
                    // Paths equal to the current view's paths are this manager's own downloaded
                    // offer seen through Wayland, so only the stamp is refreshed.
                    if (view is not null && paths!.SequenceEqual(view.Paths, StringComparer.Ordinal))
                    {
                        stamp = RuFileClipboardStamp(handle);
                        return;
                    }
                }
            }
        }
        if (!native)
        {
        // While the native handle owns the selection the clipboard holds our own offer, so there
        // is nothing local to publish.
        if (RuFileClipboardOwns(handle) != 0)
        {
            stamp = RuFileClipboardStamp(handle);
            return;
        }
        ulong current = RuFileClipboardStamp(handle);
        if (!force && current == stamp) return;
        stamp = current;
        IStorageItem[]? items = owner.Clipboard is null
            ? null : await owner.Clipboard.TryGetFilesAsync();
        // Items without a local path become null entries and are rejected by the check below.
        paths = items?.Select(item => item.TryGetLocalPath()).ToArray() ?? [];
        // The toolkit drops a text/uri-list that ends in NUL (libfm file managers send one), so their
        // "copy"/"cut" line plus URI list is read instead; a list of non-file URIs still means no files.
        if (paths.Length == 0 && owner.Clipboard is not null
            && await owner.Clipboard.TryGetValueAsync(CopiedFiles) is { Length: > 0 } raw)
            try
            {
                string text = new System.Text.UTF8Encoding(false, true).GetString(raw);
                // The text before the first newline is the verb and is skipped; a text with no
                // newline yields no paths.
                paths = text.IndexOf('\n') is int verb and >= 0 ? WaylandFileClipboard.Parse(text[(verb + 1)..]) : [];
            }
            catch (Exception error) when (error is IOException or System.Text.DecoderFallbackException) { }
        // State may have changed while the clipboard was awaited, so closure and ownership are
        // checked again.
        if (closed || RuFileClipboardOwns(handle) != 0) return;
        }
        // More than 8192 paths, or any null or relative path, throws; the error surfaces through
        // the task that PollLocal returned.
        if (paths!.Length > 8192 || paths.Any(path => path is null || !Path.IsPathFullyQualified(path)))
            throw new IOException("Выберите файлы на локальном диске.");
        string signature = string.Join("\n", paths);
        if (signature == localSignature) return;
        localSignature = signature;
        lock (gate)
        {
            // Ownership is rechecked under gate so a Select that claimed the clipboard in the
            // meantime is not undone.
            if (!native && RuFileClipboardOwns(handle) != 0) return;
            download?.Cancel();
            selected = null;
            offer = null;
        }
        RetireOldView();
        // Each peer's remote and local transfers are cancelled first. An empty list then leaves
        // peers with nothing, while a non-empty one is published only to peers that may send.
        foreach (Peer peer in peers.Values.ToArray())
        {
            peer.Transfer.CancelRemote();
            peer.Transfer.CancelLocal(null);
            peer.Publication = null;
            if (paths.Length > 0 && peer.MaySend())
                (peer.Publication = peer.Transfer.Publish(paths)).ContinueWith(t =>
                {
                    AggregateException? error = t.Exception;
                    if (!closed)
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            notice("Не удалось подготовить файлы: "
                                + error!.GetBaseException().Message));
                }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Forces a fresh poll and then waits for this session's publication, so the peer has the local
    /// list before the paste continues.
    /// </summary>
    internal async Task BeforePaste(ViewerDesktopSession session)
    {
        await PollLocal(force: true);
        if (peers.TryGetValue(session, out Peer? peer) && peer.Publication is not null)
            await peer.Publication;
    }

    internal bool Owns => Ready && RuFileClipboardOwns(handle) != 0;

    /// <summary>
    /// When the removed peer owned the current selection, the download is cancelled and the native
    /// clipboard is cleared.
    /// </summary>
    private void Remove(object key)
    {
        if (!peers.Remove(key, out Peer? peer)) return;
        lock (gate)
            if (ReferenceEquals(selected, peer))
            {
                download?.Cancel();
                selected = null;
                offer = null;
                RuFileClipboardClear(handle);
            }
        RetireOldView();
        peer.Dispose();
    }

    /// <summary>
    /// closed is set first so callbacks and pending UI posts stop acting. Peers are disposed before
    /// the handle is closed, and the view is disposed under viewGate so it waits for any ReadCore
    /// in progress.
    /// </summary>
    public void Dispose()
    {
        if (closed) return;
        closed = true;
        try { runtime.SetFileClipboardUi(false); }
        catch (Exception e) when (e is IOException or InvalidOperationException
            or System.Net.Sockets.SocketException) { }
        lock (gate) { download?.Cancel(); selected = null; offer = null; }
        foreach (Peer peer in peers.Values.ToArray()) peer.Dispose();
        peers.Clear();
        if (handle != IntPtr.Zero)
        {
            RuFileClipboardClose(handle);
            handle = IntPtr.Zero;
            _ = Interlocked.Decrement(ref available);
        }
        lock (viewGate)
        {
            view?.Dispose();
            view = null;
        }
        download?.Dispose();
        GC.KeepAlive(callback);
    }
}
