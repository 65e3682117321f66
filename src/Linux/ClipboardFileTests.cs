/*
 * Runs a series of clipboard file checks against a temporary directory and reports each result
 * through the supplied callback. The checks cover destination path mapping, the early packet
 * queue, root-name listing, Wayland URI list parsing, offer validation and the cache quota. It
 * then runs a full publish-and-materialize exchange between two transfer objects joined by an
 * in-memory queue and a relay thread, followed by revocation, remote cancellation and symlink
 * rejection. Later checks depend on state from earlier ones: the symlink test reuses the source
 * folder and the `root` directory created at the start.
 */
using System.Collections.Concurrent;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using static SoldeLin.Compatibility.Wire;

namespace SoldeLin.Linux;

internal static class ClipboardFileTests
{
    internal static void Run(string temp, Action<bool, string> check)
    {
        // Counts only the listed exception types as a rejection; any other exception escapes and
        // ends the whole run, and a call that returns normally counts as accepted.
        bool Rejects(Action action) { try { action(); return false; } catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or OperationCanceledException) { return true; } }
        string root = Path.Combine(temp, "clipboard-paths"); Directory.CreateDirectory(root);
        // Backslash is the protocol separator, so a two-part name becomes two nested native path
        // segments under the root.
        check(ClipboardFileTransfer.Destination(root, "папка\\файл.txt") == Path.Combine(root, "папка", "файл.txt"), "Clipboard protocol Windows separators map to native Linux paths");
        // A forward slash is rejected like a traversal, which shows that only the backslash acts
        // as a separator and a literal '/' may not appear inside a name.
        foreach (string path in new[] { "..\\outside", "folder\\..\\secret", "/etc/passwd", "folder/file", "\\absolute", "name:stream" }) check(Rejects(() => ClipboardFileTransfer.Destination(root, path)), "Clipboard destination rejects traversal/absolute/stream: " + path);
        Directory.CreateSymbolicLink(Path.Combine(root, "redirect"), temp); check(Rejects(() => ClipboardFileTransfer.Destination(root, "redirect\\outside")), "Clipboard destination refuses a symlinked parent");

        var json = new ClipboardJson(); string token = Guid.NewGuid().ToString("N");
        // The first two packets are sent before any subscriber exists, so they must be buffered
        // and replayed ahead of packet 3.
        var pending = new PendingClipboardPackets(); var received = new List<byte>(); pending.Send(new byte[] { 1 }); pending.Send(new byte[] { 2 }); pending.Subscribe(bytes => received.Add(bytes[0])); pending.Send(new byte[] { 3 });
        check(received.SequenceEqual(new byte[] { 1, 2, 3 }), "Early owner-IPC clipboard offers retain order until UI subscription");
        // This reuses `received`: it already holds three bytes, so a count still at 3 proves that
        // the cleared packet 9 was never replayed.
        var ended = new PendingClipboardPackets(); ended.Send(new byte[] { 9 }); ended.Clear(); ended.Subscribe(bytes => received.Add(bytes[0])); check(received.Count == 3, "Ended or revoked clipboard peer discards pending offers");
        // Eight early packets are accepted, and the test expects the ninth to be refused.
        var bounded = new PendingClipboardPackets(); for (int index = 0; index < 8; index++) bounded.Send(new byte[] { 1 }); check(Rejects(() => bounded.Send(new byte[] { 1 })), "Early clipboard queue refuses unbounded owner-IPC input");
        var views = new ClipboardFileOffer { Entries = new[] { new ClipboardFileEntry { Name = "папка", Directory = true }, new ClipboardFileEntry { Name = "папка\\данные.bin", Size = 3 }, new ClipboardFileEntry { Name = "second.txt" } } };
        // Only names without a backslash count as top level, so "папка\\данные.bin" is dropped and
        // the folder plus "second.txt" remain.
        check(ClipboardFileView.RootNames(views).SequenceEqual(["папка", "second.txt"]), "Lazy clipboard view exposes only offered top-level files and folders");
        // The percent-encoded UTF-8 is decoded to a Cyrillic filename, and the trailing CRLF must
        // not leave an empty extra entry.
        var decoded = WaylandFileClipboard.Parse("file:///home/qa/%D1%84%D0%B0%D0%B9%D0%BB.txt\r\n"); check(decoded.SequenceEqual(["/home/qa/файл.txt"]), "Wayland URI clipboard decodes an exact Unicode local filename");
        // An empty string yields zero paths rather than an error, so that it can represent a
        // cleared clipboard.
        check(WaylandFileClipboard.Parse("file:///home/qa/a\nfile:///home/qa/b\n").Length == 2 && WaylandFileClipboard.Parse("").Length == 0, "Wayland URI list preserves selections and explicit clear");
        foreach (string value in new[] { "https://example.org/file", "relative/file", "file://remote/share/file", "file:///home/qa/file?query", "file:///home/qa/file#fragment", "file:///home/qa/%00bad", "file:///home/qa/%0Abad", "file:///home/qa/%7Fbad" }) check(Rejects(() => WaylandFileClipboard.Parse(value)), "Wayland URI clipboard rejects remote, ambiguous or control-containing input: " + value);
        // 8193 repeated lines go past the selection count limit, while each line stays well
        // formed.
        check(Rejects(() => WaylandFileClipboard.Parse(string.Concat(Enumerable.Repeat("file:///home/qa/a\n", 8193)))), "Wayland URI clipboard bounds selection count");
        check(Rejects(() => WaylandFileClipboard.Parse(new string('x', 1024 * 1024 + 1))), "Wayland URI clipboard bounds bytes before parsing");
        // Cases in order: a child with no parent entry, two names that differ only in case, and a
        // child under an entry marked as a file.
        foreach (ClipboardFileEntry[] entries in new[] { new[] { new ClipboardFileEntry { Name = "parent\\child", Size = 1 } }, new[] { new ClipboardFileEntry { Name = "a", Size = 1 }, new ClipboardFileEntry { Name = "A", Size = 1 } }, new[] { new ClipboardFileEntry { Name = "folder", Directory = false, Size = 1 }, new ClipboardFileEntry { Name = "folder\\child", Size = 1 } } })
            check(Rejects(() => ClipboardFileTransfer.ParseOffer(json.Serialize(new ClipboardFileOffer { Token = token, Entries = entries }))), "Clipboard malformed parent/case collision offer rejected");
        string quotaRoot = Path.Combine(temp, "clipboard-quota");
        // The meaning of the constructor's numeric arguments is not visible here; the test treats
        // 1024 as the quota.
        using (var cache = new ClipboardCache(quotaRoot, () => 1024 * 1024 * 1000, 1024, 0))
        {
            using var lease = cache.Create(600);
            check((File.GetUnixFileMode(quotaRoot) & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite)) == 0, "Clipboard cache is owner-only");
            cache.Recover(); check(Directory.Exists(lease.Path), "Clipboard recovery preserves an active lease");
            // The 600 lease is still open, so 600 + 500 = 1100 is more than 1024 and the second
            // reservation must fail.
            check(Rejects(() => cache.Create(500)), "Clipboard quota counts active reservations across operations");
        }
        // Runs after both the lease and the cache are disposed; the quota root itself may stay,
        // but no lease directories may remain.
        check(!Directory.EnumerateDirectories(quotaRoot).Any(), "Clipboard lease removes only its completed cache tree");

        string? folder = Path.Combine(temp, "clipboard-source"); Directory.CreateDirectory(Path.Combine(folder, "вложенная"));
        // 350,001 random bytes in a nested Cyrillic folder, plus a zero-length file, exercise
        // multi-part transfer and empty files in one folder offer.
        byte[] payload = Crypto.Random(350_001); File.WriteAllBytes(Path.Combine(folder, "вложенная", "данные.bin"), payload); File.WriteAllBytes(Path.Combine(folder, "empty.bin"), Array.Empty<byte>());
        using var messages = new BlockingCollection<(bool ToReceiver, byte[] Data)>(64);
        using var offered = new ManualResetEvent(false);
        ClipboardFileOffer? offer = null; Exception? loopError = null;
        bool receive = true;
        // Each side's send callback puts its bytes on the shared queue, tagged with the direction
        // that the relay thread should deliver them in.
        using var source = new ClipboardFileTransfer(data => messages.Add((true, data)), () => true, () => true);
        // The receiver's second callback reads the mutable `receive` flag, which later turns off
        // to simulate a revoked permission.
        using var receiver = new ClipboardFileTransfer(data => messages.Add((false, data)), () => true, () => receive);
        receiver.CacheFactory = () => new(Path.Combine(temp, "clipboard-transfer-cache"), null, 17 * 1024L * 1024 * 1024, 512 * 1024 * 1024);
        // Acknowledging inside the event lets the source's publication task complete; the event is
        // then signalled so the main thread can go on.
        receiver.Offered += value => { offer = value; receiver.Acknowledge(value); offered.Set(); };
        var loop = new Thread(() =>
        {
            // Delivers messages one at a time in queue order; an error is stored and the event is
            // signalled so the main thread does not wait the full 5 seconds.
            try { foreach (var message in messages.GetConsumingEnumerable()) if (message.ToReceiver) receiver.Receive(message.Data); else source.Receive(message.Data); }
            catch (Exception exception) { loopError = exception; offered.Set(); }
        }) { IsBackground = true };
        loop.Start();
        try
        {
            Task publication = source.Publish([folder]);
            // The offer must arrive before awaiting publication, and `offer` is set by the event
            // handler before the wait returns.
            if (!offered.WaitOne(5000) || loopError is not null) throw new IOException("Clipboard offer exchange", loopError); publication.GetAwaiter().GetResult(); var materialized = receiver.Materialize(offer!, CancellationToken.None);
            check(materialized.Length == 1 && File.ReadAllBytes(Path.Combine(materialized[0], "вложенная", "данные.bin")).AsSpan().SequenceEqual(payload) && new FileInfo(Path.Combine(materialized[0], "empty.bin")).Length == 0, "Actual clipboard folder/chunk/empty-file protocol roundtrip is exact");
            check(receiver.HasRemoteOffer(offer), "Completed cache remains scoped to the current authenticated clipboard offer");
            receive = false;
            // With permission turned off, materialization must fail and the previously valid offer
            // must stop being reported.
            check(Rejects(() => receiver.Materialize(offer, CancellationToken.None)) && !receiver.HasRemoteOffer(offer), "Clipboard receive revocation prevents further materialization and cached view reads");
            receive = true;
            // A hand-built wire message that carries only a numeric field and the offer token; the
            // following check expects it to act as a remote cancellation.
            receiver.Receive(new Writer().Number(1, 5).Text(2, offer.Token).ToArray());
            check(!receiver.HasRemoteOffer(offer), "Remote clipboard cancellation revokes an already materialized file view");
            // The local offer is cancelled first; a symlink pointing outside is then placed in the
            // source folder so that the next publication meets it.
            source.CancelLocal(); Directory.CreateSymbolicLink(Path.Combine(folder, "link"), root);
            check(Rejects(() => source.Publish([folder]).GetAwaiter().GetResult()), "Clipboard sender rejects symlinks before publishing an offer");
        }
        finally
        {
            // Completing the queue ends the consuming loop so the relay thread can exit; the join
            // is time-bounded so a stuck thread cannot hang the run.
            source.Dispose(); receiver.Dispose(); messages.CompleteAdding();
            loop.Join(1500);
        }
    }
}
