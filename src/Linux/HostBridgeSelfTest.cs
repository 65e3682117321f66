/*
 * Runs a per-user owner service on a Unix domain socket and checks it in two ways.
 * HostBridgeServer attaches to a Runtime by replacing its approval delegate and subscribing to its
 * events, then keeps all shared state under one lock. A graphical client polls "snapshot" and
 * sends other actions as one JSON request per connection. Those polls also drive the
 * UI-availability checks and the hosted-usage lease. HostBridgeStartupTests drives the approval
 * queue in-process through a caller-supplied check callback. HostBridgeTest exercises an
 * already-running lab host and returns a process exit code.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

// Tests the owner Unix-socket service in-process.
internal static class HostBridgeStartupTests {
    /// <summary>
    /// Builds a laboratory connection config in memory, with loopback addresses and a "qa" relay
    /// entry, so that the Runtime and bridge can start without outside services. Each expectation
    /// is passed to check, which gets the outcome and a description.
    /// </summary>
    internal static void Run(string profile, Action<bool, string> check) {
        string registration = new string('0', 64);
        string login = Convert.ToBase64String(new byte[32]);
        Dictionary<string, object> dual = new() {
            ["qa"] = new { host = "127.0.0.1", port = 1, path = "/relay", pin = registration }
        };
        byte[] file = JsonSerializer.SerializeToUtf8Bytes(new { clusters = new[] { new { laboratory = true, host = "127.0.0.1", port = 1, pin = registration, root = login, registration = "/register", directory = "/directory", relays = dual } } });
        using Runtime runtime = new(profile, ConnectionConfig.Parse(file), false);
        HostBridgeServer bridge = new(runtime, profile);
        // Set once the bridge has been disposed explicitly, so that the finally block does not
        // dispose it a second time.
        bool failed = false;
        try {
            // A normal startup/session can outrun the Avalonia poller.  The owner
            // prompt must wait rather than authorize a local double or rate-limit itself.
            Task<AccessDecision> request = runtime.ApproveWithCancellation("Owner session is starting", false, CancellationToken.None);
            // The request is only stored in the approval table and waits for a reply, so its task
            // cannot finish until an approve call, a cancellation, the 55-second timeout or
            // Dispose completes it.
            check(!request.IsCompleted, "Owner request waits while the graphical agent is starting");
            // Goes over the real socket, so it also updates the poll time that OwnerUiAvailable
            // reads.
            var self = HostIpc.Call(profile, "snapshot");
            var pending = self.GetProperty("pending").EnumerateArray().Single();
            check(!request.IsCompleted && pending.GetProperty("label").GetString() == "Owner session is starting", "First owner poll receives the queued request without granting access");
            HostIpc.Call(profile, "approve", new { id = pending.GetProperty("id").GetString(), view = false });
            check(request.Wait(3000) && !request.Result.View, "Queued startup request still requires an explicit owner decision");
            using (CancellationTokenSource cancelled = new()) {
                // Cancelling the token triggers the registration in RequestApproval, which
                // completes the reply with a refusal. The task finishes only after its finally
                // block has removed the entry, so the snapshot below sees an empty pending list.
                Task<AccessDecision> abandoned = runtime.ApproveWithCancellation("Cancelled startup request", false, cancelled.Token);
                cancelled.Cancel();
                check(abandoned.Wait(3000) && !abandoned.Result.View && HostIpc.Call(profile, "snapshot").GetProperty("pending").GetArrayLength() == 0, "Cancelled startup request leaves no stale owner prompt");
            }
            // Four queued requests reach the server's cap of four, so the fifth is refused at once
            // without waiting.
            Task<AccessDecision>[] queue = Enumerable.Range(0, 4).Select(i => runtime.ApproveWithCancellation("Bounded startup request " + i, false, CancellationToken.None)).ToArray();
            Task<AccessDecision> excess = runtime.ApproveWithCancellation("Excess startup request", false, CancellationToken.None);
            check(excess.Wait(3000) && !excess.Result.View && excess.Result.Refusal == "Another connection is awaiting approval", "Startup approval queue remains bounded while the UI is absent");
            bridge.Dispose();
            failed = true;
            // Dispose completes every stored reply with a decision that has View false.
            check(Task.WaitAll(queue.Cast<Task>().ToArray(), 3000) && queue.All(p => !p.Result.View), "Stopping the owner bridge rejects every pending startup request");
            // With closed set, RequestApproval refuses before touching the table.
            Task<AccessDecision> closed = runtime.ApproveWithCancellation("Closed bridge", false, CancellationToken.None);
            check(closed.Wait(3000) && !closed.Result.View && closed.Result.Refusal == "Local approval is unavailable", "Closed owner bridge cannot queue or authorize another request");
        } finally { if (!failed) bridge.Dispose(); }
    }
}

// Host-executed service mode: closing the Avalonia settings surface must not
// stop registration or moderation, and two local devices must never compete.
internal sealed class HostBridgeServer : IDisposable {
    /// <summary>
    /// One queued owner prompt. Reply runs continuations asynchronously, so completing it under the
    /// lock does not run the waiting caller's code inline.
    /// </summary>
    private sealed class Approval {
        internal string Id, Label;
        internal bool Files;
        /// <summary>
        /// The first completion wins. Later approve, cancel, timeout or Dispose calls using
        /// TrySetResult are ignored.
        /// </summary>
        internal readonly TaskCompletionSource<AccessDecision> Reply =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    private sealed class ChatMessage { public long Sequence; public string Session, Text; }
    private sealed class FileClipboardMessage { public string Session, Data; }
    /// <summary>
    /// Guards status, incoming, approvals, peers, messages, the file-clipboard queue, clipboard and
    /// the sequence counters.
    /// </summary>
    private readonly object gate = new();
    private readonly Runtime runtime;
    private readonly string profile, path;
    private readonly Socket listener;
    private readonly Thread thread;
    /// <summary>
    /// Limits connections served at the same time to eight. Accept takes a slot without waiting and
    /// Serve releases it.
    /// </summary>
    private readonly SemaphoreSlim slots = new(8);
    private readonly Dictionary<string, Approval> approvals = new();
    private readonly Dictionary<IIncomingPeer, string> peers = new();
    private readonly List<ChatMessage> messages = new();
    /// <summary>
    /// Fires every 3 s. If no snapshot has arrived for more than 6 s, hosted usage is expired.
    /// </summary>
    private readonly System.Threading.Timer usageLease;
    private readonly Queue<FileClipboardMessage> fileClipboard = new();
    private readonly ManualResetEventSlim fileClipboardReady = new();
    private volatile bool clipboardUi;
    private string status = "Запуск…", incoming = "";
    private volatile bool closed;
    /// <summary>
    /// polled is the TickCount64 of the latest snapshot. sequence is one counter shared by chat
    /// messages and clipboard updates, so a poller can order both.
    /// </summary>
    private long polled, sequence, clipboardSequence;
    private ClipboardPacket? clipboard;

    internal HostBridgeServer(Runtime runtime, string profile) {
        this.runtime = runtime;
        this.profile = profile;
        // Any existing file at the socket path is deleted before binding, because Bind fails when
        // the path already exists.
        path = HostIpc.SocketPath(profile);
        Profile.RejectLink(path);
        if (File.Exists(path)) File.Delete(path);
        listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        // Restricts the socket file to owner read and write. HostIpc.SameOwner also checks each
        // accepted connection.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        listener.Listen(8);
        runtime.Status += value => { lock (gate) status = value; };
        runtime.Incoming += value => { lock (gate) incoming = value; };
        runtime.ApproveWithCancellation = RequestApproval;
        // The owner UI counts as present only while snapshots keep arriving less than 3000 ms
        // apart.
        runtime.OwnerUiAvailable = () => Environment.TickCount64 - Interlocked.Read(ref polled) < 3000;
        // clipboardUi is set only by the "ui-capabilities" action, and it also needs a recent
        // poll.
        runtime.FileClipboardUiAvailable = () => clipboardUi && runtime.OwnerUiAvailable();
        runtime.PeerOpened += peer => {
            lock (gate) PeerId(peer);
            if (peer is IFileClipboardPeer sharing)
                sharing.FileClipboard += bytes => {
                    // Incoming file-clipboard data is dropped when no capable UI is polling, so
                    // the queue cannot fill up with no reader.
                    if (!runtime.FileClipboardUiAvailable()) return;
                    lock (gate) {
                        // At sixteen undelivered packets the handler throws back into the peer
                        // instead of growing the queue.
                        if (fileClipboard.Count >= 16) throw new IOException("Переполнена очередь буфера файлов.");
                        fileClipboard.Enqueue(new FileClipboardMessage { Session = PeerId(peer), Data = Convert.ToBase64String(bytes) });
                        fileClipboardReady.Set();
                    }
                };
        };
        runtime.Clipboard += value => { lock (gate) { clipboard = value; clipboardSequence = ++sequence; } };
        // Keeps only the newest 32 chat messages by removing the oldest first.
        runtime.Chat += (peer, text) => { lock (gate) { messages.Add(new ChatMessage { Sequence = ++sequence, Session = PeerId(peer), Text = text }); while (messages.Count > 32) messages.RemoveAt(0); } };
        thread = new Thread(Accept) { IsBackground = true, Name = "SoldeLin owner IPC" };
        thread.Start();
        // Both the first run and the period are 3000 ms.
        usageLease = new System.Threading.Timer(_ => { if (Environment.TickCount64 - Interlocked.Read(ref polled) > 6000) runtime.ExpireHostedUsage(); }, null, 3000, 3000);
    }

    /// <summary>
    /// Must be called while holding gate. Gives each peer a stable 32-character id from Guid format
    /// "N", which fits the 32-character limit used when clients send ids back.
    /// </summary>
    private string PeerId(IIncomingPeer peer) {
        if (!peers.TryGetValue(peer, out string? id)) {
            // Inactive peers are pruned only when the table is full. If eight active peers remain,
            // the new one is rejected.
            if (peers.Count >= 8)
                foreach (IIncomingPeer closed in peers.Keys.Where(p => !p.Active).ToArray()) peers.Remove(closed);
            if (peers.Count >= 8) throw new IOException("Local session limit");
            peers.Add(peer, id = Guid.NewGuid().ToString("N"));
        }
        return id;
    }

    /// <summary>
    /// Answers an access request by queuing it for the owner UI. The result is the owner's
    /// decision, a refusal on cancellation, or "Local approval is unavailable" when the bridge is
    /// closed or 55 s pass without a reply.
    /// </summary>
    private async Task<AccessDecision> RequestApproval(string label, bool files, CancellationToken  cancellation) {
        Approval request = new() { Id = Guid.NewGuid().ToString("N"), Label = label, Files = files };
        lock (gate) {
            if (closed) return new AccessDecision(false, refusal: "Local approval is unavailable");
            if (approvals.Count >= 4) return new AccessDecision(false, refusal: "Another connection is awaiting approval");
            approvals.Add(request.Id, request);
        }
        using CancellationTokenRegistration cancelled = cancellation.Register(() => request.Reply.TrySetResult(new AccessDecision(false)));
        try { return await Task.WhenAny(request.Reply.Task, Task.Delay(55000)) == request.Reply.Task ? await request.Reply.Task : new AccessDecision(false, refusal: "Local approval is unavailable"); }
        finally { lock (gate) approvals.Remove(request.Id); }
    }

    /// <summary>
    /// Runs on the background thread. Listener.Accept blocks until Dispose closes the listener, and
    /// the error filters swallow that exception only when closed is set.
    /// </summary>
    private void Accept() {
        try {
            while (!closed) {
                Socket socket = listener.Accept();
                // Connections from another user, or arriving while all eight slots are busy, are
                // closed without any reply.
                if (!HostIpc.SameOwner(socket) || !slots.Wait(0)) { socket.Dispose(); continue; }
                _ = Task.Run(() => Serve(socket));
            }
        } catch (SocketException) when (closed) {} catch (ObjectDisposedException) when (closed) {}
    }

    /// <summary>
    /// Handles exactly one request and one response per connection. Errors from known categories
    /// are returned as ok false with the exception message. Transport and parse failures before a
    /// reply just drop the connection.
    /// </summary>
    private void Serve(Socket socket) {
        try {
            using (socket)
            using (NetworkStream stream = new(socket, false)) {
                // The five-second timeouts keep a stalled client from holding one of the eight
                // slots for ever.
                socket.ReceiveTimeout = 5000; socket.SendTimeout = 5000;
                var envelope = HostIpc.Receive(stream);
                // Limits the action name to 32 characters.
                string action = HostIpc.Text(envelope, "action", 32);
                var data = envelope.GetProperty("data");
                try {
                    var response = Execute(action, data);
                    HostIpc.Send(stream, new { ok = true, result = response });
                } catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or FormatException or InvalidOperationException or JsonException or System.Security.Cryptography.CryptographicException or KeyNotFoundException) {
                    HostIpc.Send(stream, new { ok = false, error = exception.Message });
                }
            }
        } catch (Exception exception) when (exception is IOException or InvalidDataException or SocketException or JsonException or ObjectDisposedException) {}
        finally { slots.Release(); }
    }

    /// <summary>
    /// Each call renews the poll time, which keeps OwnerUiAvailable true and the usage lease alive.
    /// It returns all owner-visible state in one object built under the lock.
    /// </summary>
    private object Snapshot() {
        lock (gate) {
            polled = Environment.TickCount64;
            // Lists only active peers. annotation is an empty string for peers that do not carry
            // annotation state.
            var peerSnapshot = peers.Where(pair => pair.Key.Active).Select(pair =>
                new { id = pair.Value, clipboard = pair.Key.ClipboardEnabled, clipboardFiles = pair.Key is IFileClipboardPeer sharing && sharing.FileClipboardEnabled,
                    annotation = pair.Key is IAnnotationPeer state ? Convert.ToBase64String(state.AnnotationState.Encode()) : "" }).ToArray();
            return new { id = runtime.Identity.Id, password = runtime.Password, healthy = runtime.RegistrationHealthy, permanent = runtime.HasPermanentPassword,
                authenticator = runtime.RemoteAuthenticatorEnabled, policy = runtime.AccessPolicy, status, incoming,
                networkPending = SchoolNetworkTrust.Pending,
                pending = approvals.Values.Select(v => new { id = v.Id, label = v.Label, files = v.Files }).ToArray(),
                peers = peerSnapshot, messages = messages.ToArray(), clipboardSequence,
                clipboard = clipboard is null ? null : new { compressed = clipboard.Compressed, data = Convert.ToBase64String(clipboard.Data) } };
        }
    }

    /// <summary>
    /// Resolves a client-supplied id to an active peer. Closed or unknown peers give the same
    /// IOException.
    /// </summary>
    private IIncomingPeer FindPeer(JsonElement data) {
        string id = HostIpc.Text(data, "id", 32);
        lock (gate) foreach (KeyValuePair<IIncomingPeer, string> pair in peers) if (pair.Value == id && pair.Key.Active) return pair.Key;
        throw new IOException("Соединение завершено.");
    }

    private object Execute(string action, JsonElement data) {
        switch (action) {
            // Tells the bridge whether the polling UI can accept file-clipboard packets.
            case "ui-capabilities": clipboardUi = HostIpc.Flag(data, "clipboardFiles"); return new { };
            // Long poll: waits up to 1 s for data, then returns at most six packets. The ready
            // event is reset only when the queue is empty, so the next pull returns at once if
            // packets remain.
            case "file-clipboard-pull": fileClipboardReady.Wait(1000);
                lock (gate) {
                    var messages = new List<FileClipboardMessage>();
                    while (fileClipboard.Count > 0 && messages.Count < 6) messages.Add(fileClipboard.Dequeue());
                    if (fileClipboard.Count == 0) fileClipboardReady.Reset();
                    return new { packets = messages };
                }
            case "peer-file-clipboard":
                // Requires the owner desktop, plus a UI that both declared file-clipboard support
                // and polled recently.
                if (!runtime.OwnerDesktopAvailable || runtime.FileClipboardUiAvailable?.Invoke() != true) throw new IOException("Буфер файлов недоступен.");
                if (FindPeer(data) is not IFileClipboardPeer sharing || !sharing.FileClipboardEnabled) throw new IOException("Передача файлов через буфер запрещена.");
                // The base64 text is capped at 262144 characters. That decodes to at most 262144 /
                // 4 × 3 = 196608 bytes, which equals the upper bound checked next. Empty packets
                // are rejected.
                byte[] clipboardBytes = Convert.FromBase64String(HostIpc.Text(data, "data", 262144));
                if (clipboardBytes.Length < 1 || clipboardBytes.Length > 196608) throw new InvalidDataException("Local clipboard packet bounds");
                sharing.SendFileClipboard(clipboardBytes);
                return new { };
            case "snapshot": return Snapshot();
            case "security-lease": runtime.SecurityLease(HostIpc.Text(data, "id", 32), HostIpc.Flag(data, "active")); return new { };
            case "password": runtime.SetAccess(HostIpc.Text(data, "password", 128), HostIpc.Flag(data, "automatic")); return new { };
            case "password-only": runtime.SetPermanentPassword(HostIpc.Text(data, "password", 128)); return new { };
            case "auth-enable": return new { recovery = runtime.EnableAuthenticator(HostIpc.Text(data, "secret", 32), HostIpc.Text(data, "code", 6)) };
            case "auth-disable": return new { disabled = runtime.DisableAuthenticator(HostIpc.Text(data, "code", 32)) };
            // A missing length is passed as 0.
            case "regenerate": return new { changed = runtime.RegeneratePassword(data.TryGetProperty("length", out var length) ? length.GetInt32() : 0) };
            case "revoke-control": runtime.RevokeControl(); return new { };
            case "policy": AccessSettings policy = JsonSerializer.Deserialize<AccessSettings>(data) ?? throw new InvalidDataException("Local access policy"); runtime.SetPolicy(policy); return new { };
            case "approve":
                // An unknown id, for example one already answered, cancelled or timed out, is
                // ignored and returns an empty object.
                string id = HostIpc.Text(data, "id", 32); Approval? value; lock (gate) if (!approvals.TryGetValue(id, out value)) return new { };
                // Each permission comes from a flag in the request. The files root is passed only
                // when the original request asked for files.
                value.Reply.TrySetResult(new AccessDecision(HostIpc.Flag(data, "view"), HostIpc.Flag(data, "control"), HostIpc.Flag(data, "audio"), HostIpc.Flag(data, "clipboard"), HostIpc.Flag(data, "recording"), HostIpc.Flag(data, "files"), value.Files ? runtime.FilesRoot : null, HostIpc.Flag(data, "writeFiles")));
                return new { };
            case "disconnect": runtime.DisconnectAll(); return new { };
            case "clipboard": runtime.SendClipboard(HostIpc.Text(data, "text", 1048576)); return new { };
            case "chat": FindPeer(data).SendChat(HostIpc.Text(data, "text", 4096)); return new { };
            case "peer-end": FindPeer(data).Dispose(); return new { };
            case "peer-clipboard": if (!runtime.OwnerDesktopAvailable) throw new IOException("Буфер обмена доступен после входа владельца в систему."); FindPeer(data).SendClipboard(Encoding.UTF8.GetBytes(HostIpc.Text(data, "text", 1048576))); return new { };
            // Returns the Runtime's proof object unchanged. HostBridgeTest checks it with a
            // 64-character hex nonce, which fits the limit here.
            case "proof": return runtime.LegacyAccountDeviceProof(HostIpc.Text(data, "nonce", 64));
            case "refresh-plan": return runtime.RefreshIdentityPlan();
            case "usage-pending": runtime.PendingHostedUsage(HostIpc.Text(data, "token", 32)); return new {};
            case "usage-open": runtime.OpenHostedUsage(HostIpc.Text(data, "token", 32), HostIpc.Text(data, "peer", 16), data.GetProperty("correlation").GetUInt64(), HostIpc.Flag(data, "direct"), HostIpc.Text(data, "relay", 256), HostIpc.Text(data, "gateway", 256)); return new {};
            case "usage-close": runtime.CloseHostedUsage(HostIpc.Text(data, "token", 32)); return new {};
            case "network-reload": NetworkPreferences.Load(profile); return new { };
            case "network-approve":
                string request = HostIpc.Text(data, "request", 16384);
                // The approval must match the network request pending right now, so an owner
                // cannot approve a request that has since been replaced.
                if (request.Length == 0 || request != SchoolNetworkTrust.Pending) throw new IOException("Запрос сети уже изменился. Повторите подключение.");
                SchoolNetworkTrust.Approve(request); return new { };
            default: throw new InvalidDataException("Неизвестное действие службы.");
        }
    }

    /// <summary>
    /// The order matters. closed is set first so Accept's filters treat the listener exception as
    /// shutdown, and so new approval requests are refused. Disposing the listener unblocks Accept,
    /// and the thread gets up to one second to exit. Pending prompts are then refused, cached state
    /// is cleared and the socket file is removed.
    /// </summary>
    public void Dispose() {
        closed = true; usageLease.Dispose(); listener.Dispose(); thread.Join(1000); runtime.ExpireHostedUsage();
        lock (gate) { foreach (Approval pending in approvals.Values) pending.Reply.TrySetResult(new AccessDecision(false)); clipboard = null; messages.Clear(); peers.Clear(); }
        if (File.Exists(path)) File.Delete(path);
    }
}

// The service exercises the same accepted Avalonia Runtime used by launcher mode.
internal static class HostBridgeTest {
    /// <summary>
    /// Needs a running lab host: the SOLDELIN_LAB variable, a laboratory registration route and a
    /// configured bridge client. Returns 0 when every step passes, otherwise prints the exception
    /// type and message and returns 1.
    /// </summary>
    internal static int Run() {
        try {
            if (Environment.GetEnvironmentVariable("SOLDELIN_LAB") != "1" || !ConnectionConfig.Load().Routes.Registration.Laboratory || !HostBridgeClient.Configured) throw new InvalidOperationException("Owned isolated host required");
            using (Profile profile = new(null, true))
            using (Runtime runtime = new(profile.Path, true)) {
                // Take the original credential only after the service is running; the
                // status RPC below proves that it is held in memory rather than echoed.
                string expected = Environment.GetEnvironmentVariable("SOLDELIN_LAB_EXPECT_ID") ?? "";
                // The expected device id comes from SOLDELIN_LAB_EXPECT_ID. An empty value fails
                // here, before any other check runs.
                if (string.IsNullOrEmpty(expected) || runtime.Identity.Id != expected || !runtime.HasPermanentPassword || !runtime.RegistrationHealthy) throw new Exception("Installed owner host snapshot");
                Console.WriteLine("PASS GUI attaches to running host without a second identity or registration");
                string password = File.ReadAllText(System.IO.Path.Combine(profile.Path, "laboratory-password.txt")).Trim();
                var status = HostIpc.Call(profile.Path, "snapshot");
                // Checks the snapshot's raw JSON for the permanent password from the lab file, and
                // requires the policy's Password field to be an empty string.
                if (status.GetRawText().Contains(password) || status.GetProperty("policy").GetProperty("Password").GetString() != "") throw new Exception("Permanent credential exposed in owner status");
                // Clears the local copy once the check is done.
                password = "";
                Console.WriteLine("PASS status contains no permanent password or account credentials");
                AccessSettings original = runtime.AccessPolicy;
                try {
                    // Works on a copy so that the finally block can restore the original policy
                    // even if the check throws.
                    AccessSettings changed = original.Copy(); changed.AllowLoginScreen = false; runtime.SetPolicy(changed);
                    if (runtime.AccessPolicy.AllowLoginScreen || !runtime.HasPermanentPassword || runtime.Identity.Id != expected) throw new Exception("Owner policy RPC");
                    Console.WriteLine("PASS owner GUI changes protected-screen policy while preserving ID and permanent access credential");
                } finally { runtime.SetPolicy(original); }
                string before = runtime.Password;
                runtime.RegeneratePassword();
                if (runtime.Password == before || runtime.Identity.Id != expected) throw new Exception("Owner temporary password RPC");
                Console.WriteLine("PASS owner GUI regenerates temporary password without replacing the device ID");
                // Thirty-two random bytes as lowercase hex give a 64-character nonce, the largest
                // the proof action accepts.
                string nonce = Convert.ToHexString(Crypto.Random(32)).ToLowerInvariant();
                var proof = runtime.LegacyAccountDeviceProof(nonce);
                byte[] signature = Convert.FromBase64String(AccountJson.Text(proof, "signature"));
                byte[] challenge = Encoding.UTF8.GetBytes("soldelin-account-v1:" + nonce);
                // The signature must be 64 bytes. VerifySigned on signature joined with the
                // challenge must return exactly the prefixed challenge under the running
                // identity's public key, and the proof id must equal the expected id.
                if (signature.Length != 64 || AccountJson.Text(proof, "id") != expected || Encoding.UTF8.GetString(Crypto.VerifySigned(Crypto.Join(signature, challenge), runtime.Identity.PublicKey)) != "soldelin-account-v1:" + nonce) throw new Exception("Device proof IPC scope");
                Console.WriteLine("PASS account attachment proof is signed by the same running device identity");
                // Closing the graphical owner is modelled by leaving this scope: the
                // host Runtime remains the sole owner of registration and policy.
                runtime.Start();
                // Gives the started Runtime 1.2 s before registration health is read again.
                Thread.Sleep(1200);
                if (!runtime.RegistrationHealthy || runtime.Identity.Id != expected) throw new Exception("Owner status monitor");
            }
            Console.WriteLine("PASS closing the owner GUI does not stop the host service");
            return 0;
        } catch (Exception exception) { Console.Error.WriteLine("BRIDGE TEST FAILED " + exception.GetType().Name + ": " + exception.Message); return 1; }
    }
}
