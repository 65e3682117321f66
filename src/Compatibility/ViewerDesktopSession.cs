/*
 * Runs the viewer side of a remote desktop connection. It first tries direct traversal on each
 * registrar endpoint in turn, and otherwise falls back to ranked relays, giving each relay attempt
 * its own negotiation deadline. It then carries out the login exchange (empty login, stored
 * verifier, typed password, authenticator code or owner approval). Once the session is active,
 * incoming wire messages are dispatched to events for video, audio, cursor, clipboard, chat and
 * file transfer. Public send methods use the same peer channel after checking Active, CanControl
 * or permission bits. State shared between the Execute receive loop and caller threads sits under
 * optionGate; counters use Interlocked and desktop access uses Volatile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeLin.Compatibility;

public sealed class ViewerDesktopSession : DesktopSession {
    /// <summary>
    /// The top bit is masked off, so the id always fits in a non-negative long; SendProof replaces
    /// a zero value with 1.
    /// </summary>
    public readonly ulong UsageSessionId = BitConverter.ToUInt64(Crypto.Random(8), 0) & 0x7fff_ffff_ffff_ffffUL;
    private readonly RouteTable routes;
    private readonly byte[] root, expectedKey;
    private readonly string id, preferredRelay, controllerId;
    private readonly Func<string, Task<char[]?>>? password;
    /// <summary>
    /// The first entry is built from the constructor's routes and root, and up to three fallback
    /// endpoints follow it (four in total).
    /// </summary>
    private readonly List<ViewerEndpoint> endpoints = [];
    private readonly bool viewOnly, files;
    private readonly VideoCapabilities decoders;
    private readonly object optionGate = new();
    private readonly MessageBudget messageBudget = new();
    /// <summary>
    /// Null means the host has not sent this permission yet, and HasPermission then falls back to a
    /// per-index default; Permission() fills entries as updates arrive.
    /// </summary>
    private readonly bool?[] permissions = new bool?[9];
    /// <summary>
    /// Holds the key returned by certificate verification for the connected peer; VerifiedPeerKey
    /// hands out clones only.
    /// </summary>
    private byte[]? verifiedKey;
    /// <summary>
    /// A copy of the last non-empty password that was sent, kept for
    /// CopyCredentialForLinkedSession; it is zeroed when replaced and in Revoke.
    /// </summary>
    private char[]? credential;
    private ViewerOptions options = new();
    private bool videoBackground;
    private DesktopInfo? desktop;
    /// <summary>
    /// Mirrors permission 0. It is volatile because CanControl reads it from caller threads while
    /// the receive loop writes it.
    /// </summary>
    private volatile bool control = true;
    public Func<string, Task<char[]?>>? AuthenticatorProvider;
    /// <summary>
    /// Counts authenticator prompts; the sixth request throws AuthenticatorException.
    /// </summary>
    private int authenticatorAttempts;
    /// <summary>
    /// Cursor images keyed by id. The cache is capped at 32 entries or 8 MiB of colour data, and
    /// when a new shape would exceed either limit the whole cache is cleared first.
    /// </summary>
    private readonly Dictionary<ulong, RemoteCursor> cursorShapes = [];
    private int sourceIndex;
    /// <summary>
    /// Bit flags from the host's login reply: value 1 allows receiving file clipboard data, value 2
    /// also allows sending it.
    /// </summary>
    private uint remoteFileClipboard;
    private long videoBytes, videoFrames;
    public Func<byte[], string, byte[]?>? StoredPasswordVerifier;
    /// <summary>
    /// A password prompt that has not finished yet; Execute waits on it together with a background
    /// receive.
    /// </summary>
    private Task<char[]?>? pendingPassword;
    /// <summary>
    /// A receive started while waiting for a password. ReadPeer consumes it before reading again,
    /// so a message that arrives during the prompt is not lost.
    /// </summary>
    private Task<byte[]>? pendingRead;
    private bool lastLoginHadPassword;
    /// <summary>
    /// Hint bits from the login challenge (2 = permanent password, 4 = owner approval). Login
    /// rejects a later challenge whose flags differ.
    /// </summary>
    private int? authenticationFlags;
    public bool? RemoteHasPermanentPassword { get { lock (optionGate) return authenticationFlags is null ? null : (authenticationFlags.Value & 2) != 0; } }
    public bool? RemoteOwnerApprovalAvailable { get { lock (optionGate) return authenticationFlags is null ? null : (authenticationFlags.Value & 4) != 0; } }
    private int audioRate, audioChannels;
    /// <summary>
    /// Stays -1 until the host reports a content change counter in timing field 4.
    /// </summary>
    private long hostContentChanges = -1;
    /// <summary>
    /// Desktop access state from misc field 1001, always 0..2; CanAnnotate requires 0.
    /// </summary>
    private int desktopAccess;
    /// <summary>
    /// Host video timing values and the Stopwatch timestamp of their sample; the public getters
    /// report them only within 3 seconds of hostVideoSample.
    /// </summary>
    private double hostVideoCost, hostVideoSend;
    private long hostVideoSample;
    private bool hostBudgetLimited;
    private int cursorX, cursorY;
    private long cursorPositionRevision;
    private ulong cursorId;
    /// <summary>
    /// Running total of Colors lengths across cursorShapes, used for the 8 MiB cap.
    /// </summary>
    private int cursorBytes;

    /// <summary>
    /// Validates the ids, requires a 32-byte registrar key and, if given, a 32-byte expected peer
    /// key. Both keys are cloned, so later changes to the caller's arrays have no effect.
    /// </summary>
    public ViewerDesktopSession(string id, RouteTable routes, byte[] registrarPublic,
        Func<string, Task<char[]?>>? password, bool viewOnly = false, VideoCapabilities? decoders = null,
        string? preferredRelay = null, IEnumerable<ViewerEndpoint>? fallback = null, int sourceIndex = 0,
        bool fileTransfer = false, byte[]? expectedPeerKey = null, string? controllerId = null) {
        if (!IdentityMessage.ValidId(id) || routes is null || registrarPublic is null
            || registrarPublic.Length != 32) throw new ArgumentException("Viewer settings");
        if (controllerId is not null && !IdentityMessage.ValidId(controllerId))
            throw new ArgumentException("Controller ID");
        this.controllerId = controllerId;
        this.id = id;
        this.routes = routes;
        root = (byte[])registrarPublic.Clone();
        this.password = password;
        this.viewOnly = viewOnly;
        this.decoders = decoders ?? VideoCapabilities.H264Only();
        this.preferredRelay = preferredRelay;
        this.sourceIndex = sourceIndex;
        files = fileTransfer;
        if (expectedPeerKey is not null && expectedPeerKey.Length != 32) throw new ArgumentException("Linked peer key");
        // With no expected key the field stays null; every later use tests it for null before
        // comparing.
        expectedKey = expectedPeerKey is null ? null! : (byte[])expectedPeerKey.Clone();
        endpoints.Add(new ViewerEndpoint(routes, root, sourceIndex));
        if (fallback is not null) foreach (var endpoint in fallback) {
            // The constructor's own endpoint is already in the list, so a fourth fallback triggers
            // this exception.
            if (endpoints.Count >= 4) throw new ArgumentException("Too many authorities");
            endpoints.Add(endpoint);
        }
    }

    /// <summary>
    /// All three values are read under one lock, so the revision always matches the coordinates it
    /// is returned with.
    /// </summary>
    public void GetCursorPosition(out int x, out int y, out long revision) {
        lock (optionGate) { x = cursorX; y = cursorY; revision = cursorPositionRevision; }
    }
    public int CursorX { get { lock (optionGate) return cursorX; } }
    public int CursorY { get { lock (optionGate) return cursorY; } }
    public ulong CurrentCursorId { get { lock (optionGate) return cursorId; } }
    public RemoteCursor?[] CursorShapes {
        // Returns a snapshot array, so callers can iterate it while the receive loop replaces
        // cache entries.
        get { lock (optionGate) { var value=new RemoteCursor?[cursorShapes.Count]; cursorShapes.Values.CopyTo(value,0); return value; } }
    }
    public RemoteCursor? CursorShape(ulong id) { lock (optionGate) return cursorShapes.TryGetValue(id, out var value) ? value : null; }
    /// <summary>
    /// Returns the result of a receive already started in the password wait loop if one exists;
    /// otherwise it reads synchronously with the given size limit.
    /// </summary>
    private byte[] ReadPeer(int maximum) { var read=pendingRead; if(read==null) return peer!.Receive(maximum); pendingRead=null; return read.GetAwaiter().GetResult(); }
    /// <summary>
    /// Drops the pending prompt without blocking. When that task later completes, any password it
    /// returns is zeroed, and a faulted task has its exception observed.
    /// </summary>
    private void ForgetPendingPassword() { var p=pendingPassword; pendingPassword=null; if(p!=null) _=p.ContinueWith(t=>{if(t.Status==TaskStatus.RanToCompletion&&t.Result!=null)Array.Clear(t.Result,0,t.Result.Length);else if(t.IsFaulted)_=t.Exception;},TaskScheduler.Default); }
    public void GetAudioFormat(out int rate, out int channels) {
        lock (optionGate) { rate = audioRate; channels = audioChannels; }
    }

    public ConnectionStage Stage { get; private set; }
    public int SourceIndex => sourceIndex;
    public string TargetId => id;
    public string? RelayAddress { get; private set; }
    public string? RelayName { get; private set; }
    public string? RelaySocketAddress { get; private set; }
    public bool IsDirect { get; private set; }
    public bool Encrypted => peer is { IsEncrypted: true };
    public DesktopInfo? DesktopInfo { get { lock (optionGate) return desktop; } }
    public VideoCapabilities? RemoteEncoders { get; private set; }
    public bool CanDecode(VideoKind kind) => decoders.Supports(kind);
    public VideoKind Codec { get; private set; }
    public long ReceivedBytes => Interlocked.Read(ref videoBytes);
    public long ReceivedFrames => Interlocked.Read(ref videoFrames);
    public bool SasAvailable { get; private set; }
    public bool AnnotationSupported { get; private set; }
    public bool CanAnnotate => CanControl && AnnotationSupported && DesktopAccess == 0;
    public event Action<ConnectionStage>? Progress;
    public event Action<ConnectionRouteAttempt>? RouteAttempt;
    public event Action<DesktopInfo>? Desktop;
    public event Action<bool>? ControlChanged;
    public event Action? PermissionsChanged;
    public event Action<byte[], ulong, bool>? H264;
    public event Action<VideoKind, byte[], ulong, bool>? EncodedVideo;
    public event Action<int, int>? AudioFormat;
    public event Action<byte[]>? AudioFrame;
    public event Action<ClipboardPacket>? Clipboard;
    public event Action<byte[]>? FileClipboard;
    /// <summary>
    /// Receiving file clipboard data needs an active non-file session, remote bit 1, the local
    /// clipboard option, and permissions 2 and 4.
    /// </summary>
    public bool FileClipboardEnabled => Active && !files && (remoteFileClipboard & 1) != 0
        && Options.Clipboard && HasPermission(2)
        && HasPermission(4);
    public bool CanSendClipboardFiles => FileClipboardEnabled && (remoteFileClipboard & 2) != 0;
    public event Action<RemoteCursor>? Cursor;
    public event Action<int, int>? CursorPosition;
    public event Action<ulong>? CursorId;
    public event Action<string>? Chat;
    public event Action<Wire.Reader>? FileMessage;
    public string? PeerUser { get; private set; }
    public string? PeerHost { get; private set; }
    public bool PasswordThrottled { get; private set; }
    public int DesktopAccess => Volatile.Read(ref desktopAccess);
    public event Action<string>? ActionMessage;
    public long HostContentChanges { get { lock (optionGate) return hostContentChanges; } }
    /// <summary>
    /// These three values expire: a sample taken 4 seconds ago makes the limit flag false and both
    /// timings 0.
    /// </summary>
    public bool HostVideoBudgetLimited { get { lock (optionGate) return hostBudgetLimited && Stopwatch.GetTimestamp() - hostVideoSample <= 3L*Stopwatch.Frequency; } }
    public double HostVideoCostMilliseconds { get { lock (optionGate) return Stopwatch.GetTimestamp() - hostVideoSample <= 3L*Stopwatch.Frequency ? hostVideoCost : 0; } }
    public double HostVideoSendMilliseconds { get { lock (optionGate) return Stopwatch.GetTimestamp() - hostVideoSample <= 3L*Stopwatch.Frequency ? hostVideoSend : 0; } }
    public bool CanControl => Active && control && !viewOnly && !files;
    public byte[]? VerifiedPeerKey { get { lock (optionGate) return verifiedKey is null ? null : (byte[])verifiedKey.Clone(); } }
    /// <summary>
    /// Returns a fresh clone so the caller can clear it independently; the result is null before
    /// activation or when no password was sent.
    /// </summary>
    public char[]? CopyCredentialForLinkedSession() { lock (optionGate) return Active && credential is not null ? (char[])credential.Clone() : null; }

    public ViewerOptions Options { get { lock (optionGate) return options.Copy(); } }
    public bool VideoBackground { get { lock (optionGate) return videoBackground; } }
    public bool HasPermission(Permission permission) => HasPermission((int)permission);
    public bool HasPermission(int permission) {
        if (permission < 0 || permission >= permissions.Length) return false;
        // An explicit value from the host wins. Until one arrives, indices 0, 2, 3, 4 and 6
        // default to true and 1, 5, 7 and 8 to false; out-of-range indices are always false.
        lock (optionGate) return permissions[permission] ?? permission is 0 or 2 or 3 or 4 or 6;
    }

    private void Report(ConnectionStage stage) {
        Stage = stage;
        Progress?.Invoke(stage);
    }

    /// <summary>
    /// Connects, authenticates and then runs the receive loop until the session closes. It first
    /// tries direct traversal on each endpoint and stops at the first one that yields either a
    /// direct connection or an offered relay ticket.
    /// </summary>
    protected override void Execute() {
        Report(ConnectionStage.Searching);
    RelayTicket? ticket = null;
    ViewerEndpoint? endpoint = null;
    Exception? lastError = null;
    DirectConnection? direct = null;
    foreach (var candidate in endpoints) {
        if (IsClosed) throw new OperationCanceledException();
        // The callback records a relay ticket offered during traversal even when no direct
        // connection results, so the relay phase can reuse it.
        direct = DirectTraversal.TryViewer(id, candidate.Routes, candidate.Root, expectedKey, Track, offered => ticket = offered);
        if (direct is not null || ticket is not null) { endpoint = candidate; break; }
    }
    bool established = false;
    if (direct == null) {
        // Relay order: the endpoint that offered a ticket first, then every other endpoint in its
        // original order.
        var selected = new List<ViewerEndpoint>();
        if (endpoint != null) selected.Add(endpoint);
        foreach (var candidate in endpoints) if (candidate != endpoint) selected.Add(candidate);
            foreach (var source in selected) {
                if (IsClosed) throw new OperationCanceledException();
                string preferredOnThisRegistrar = RelaySelection.MatchPreference(source.Routes, preferredRelay);
                var candidates = new List<string?>(RelaySelection.Ranked(source.Routes, source.Root, preferredOnThisRegistrar, stopped, Track));
                // With no ranked relays, a single null candidate makes the directory client use
                // the preferred relay name for this registrar.
                if (candidates.Count == 0) candidates.Add(null);
                // The offered ticket is reused only on its own endpoint and only until an attempt
                // fails; the catch resets it so the next relay resolves afresh.
                var endpointTicket = source == endpoint ? ticket : null;
                foreach (var requested in candidates) {
                    if (IsClosed) throw new OperationCanceledException();
                    TlsChannel? channel = null;
                    // Each relay attempt gets a 9-second window; channels tracked through it are
                    // disposed if the window expires before Complete.
                    using var attemptWindow = new RelayNegotiation(Track);
                    string relayForReport = requested ?? preferredOnThisRegistrar;
                    string phase = "directory";
                    Exception? attemptError = null;
                    bool attemptSucceeded = false;
                    try {
                        var client = new DirectoryClient(source.Routes, source.Root, requested ?? preferredOnThisRegistrar);
                        if (endpointTicket is null) endpointTicket = client.Resolve(id, attemptWindow.Track);
                        else if (requested is not null && !RelaySelection.SameEndpoint(source.Routes, endpointTicket.RelayName, requested)) { phase = "reassign"; endpointTicket = client.Reassign(endpointTicket, requested, attemptWindow.Track); }
                        relayForReport = endpointTicket.RelayName;
                        // The certificate is checked against this endpoint's root; a pinned
                        // expected key must then match, or the attempt fails with
                        // CryptographicException, which propagates.
                        var protectedKey = IdentityMessage.VerifyCertificate(id, endpointTicket.Certificate, source.Root);
                        if (expectedKey is not null && !Crypto.Equal(protectedKey, expectedKey)) throw new CryptographicException("Linked peer identity changed");
                        phase = "transport"; Report(ConnectionStage.Connecting);
                        channel = TlsChannel.Open(endpointTicket.Route, 8000, attemptWindow.Track);
                        // Registers with the relay, sending the target id, the ticket uuid and the
                        // base64 root key.
                        channel.Send(new Wire.Writer().Message(18, new Wire.Writer().Text(1, id).Text(2, endpointTicket.Uuid).Text(6, Convert.ToBase64String(source.Root))).ToArray());
                        phase = "key-exchange"; Report(ConnectionStage.Securing);
                        using var handshake = new ViewerHandshake(id, endpointTicket.Certificate, source.Root);
                        var keys = handshake.Accept(channel.Receive(65536), out var finish);
                        // If sending the finish message or enabling encryption fails, the derived
                        // keys are disposed before the error is rethrown.
                        try { channel.Send(finish); channel.Encrypt(keys); } catch { keys.Dispose(); throw; }
                        // Complete throws if the deadline already fired, so a channel that the
                        // timer has aborted is never adopted as the peer.
                        attemptWindow.Complete();
                        lock(optionGate) verifiedKey=protectedKey;
                        sourceIndex=source.Index;
                        RelayName=endpointTicket.RelayName;
                        RelayAddress=endpointTicket.Route.NetworkHost;
                        RelaySocketAddress=channel.RemoteAddress;
                        peer=channel;
                        // Clearing the local prevents the finally block from disposing the channel
                        // that is now owned by peer.
                        channel=null;
                        established=attemptSucceeded=true;
                        break;
                    } catch (Exception error) {
                        attemptError=error;
                        // The channel reports a closed encryption state as
                        // InvalidOperationException, which counts as a deadline abort only if the
                        // channel is closed.
                        bool encryptionClosed=error is InvalidOperationException { Message: "Encryption state" } && channel is { IsClosed: true };
                        bool expiredAbort=attemptWindow.Expired && !IsClosed && (error is ObjectDisposedException or OperationCanceledException || encryptionClosed);
                        // InvalidDataException always propagates. Other errors propagate unless
                        // they are IO, socket or timeout errors, or an abort caused by the
                        // deadline expiring while the session is still open.
                        if (error is InvalidDataException || !expiredAbort && error is not (IOException or SocketException or TimeoutException)) throw;
                        // Failures after the deadline expired are wrapped as a TimeoutException;
                        // the relay is then marked failed and the next candidate is tried.
                        attemptError=attemptWindow.Expired && error is not InvalidDataException ? new TimeoutException("Relay negotiation deadline",error) : error;
                        lastError=attemptError;
                        var failed = endpointTicket is null ? requested : endpointTicket.RelayName;
                        if (failed is not null) RelaySelection.Failed(source.Routes, source.Root, failed);
                        endpointTicket = null;
                    } finally {
                        channel?.Dispose();
                        // Exceptions thrown by RouteAttempt handlers are swallowed so a reporting
                        // failure cannot change the connection outcome.
                        if(RouteAttempt is { } report) try { report(new ConnectionRouteAttempt(relayForReport,phase,attemptError,attemptWindow.Milliseconds,attemptSucceeded)); } catch { }
                    }
                }
                if (established) break;
            }
            // Rethrows the last recorded relay error when no relay could be established.
            if (!established) throw lastError ?? new IOException("Device offline or unknown");
    } else {
        sourceIndex=endpoint!.Index;
        // In the direct path there is no relay, so the relay names are set to empty strings, and
        // the peer key comes from verifying the direct certificate against its endpoint's root.
        IsDirect=true;RelayName="";RelayAddress="";peer=direct.Channel;lock(optionGate)verifiedKey=IdentityMessage.VerifyCertificate(id,direct.Certificate,endpoint.Root);
        Report(ConnectionStage.Securing);
    }
    // Every peer receive after connecting uses a 120-second timeout.
    peer!.Timeout(120000);
        int attempts = 0; Wire.Reader? lastChallenge = null;
        while (!IsClosed) {
            // While a password prompt is pending and the session is not active, the loop waits up
            // to 120 seconds for a message (0), the password (1) or stop (2). A password sends the
            // login; stop or timeout cancels; a message falls through to ReadPeer.
            if (!Active && pendingPassword != null) {
                // The fault continuation only observes exceptions; the fault itself still surfaces
                // when ReadPeer awaits the task.
                if(pendingRead==null){pendingRead=Task.Run(()=>peer.Receive(65536));pendingRead.ContinueWith(t=>{_=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
                int wait=WaitHandle.WaitAny(new WaitHandle[]{((IAsyncResult)pendingRead).AsyncWaitHandle,((IAsyncResult)pendingPassword).AsyncWaitHandle,stopped},120000);
                if(wait==1){var task=pendingPassword;pendingPassword=null;var supplied=task.GetAwaiter().GetResult();if(supplied==null)throw new OperationCanceledException();SendLogin(lastChallenge!,supplied);continue;}
                if(wait!=0)throw new OperationCanceledException();
            }
            // Before activation a message may be at most 64 KiB; afterwards the limit is 16 MiB.
            var message = new Wire.Reader(ReadPeer(Active ? 16 * 1024 * 1024 : 65536));
            // Messages that Common reports as handled skip all dispatch below.
            if (Common(message, false)) continue;
            if (message.Has(19)) {
                var control = message.Child(19);
                // Permission updates are applied at any stage; other control fields are processed
                // only once the session is active and is not a file session.
                if (control.Has(6)) Permission(control.Child(6));
                if (Active && !files) Misc(control);
            }
            // A challenge must carry exactly one child with fields 1 and 2. The attempts counter,
            // shared with wrong-password retries, allows three challenges, and the fourth throws.
            if (message.Has(9) && !Active) {
                message.Unique(9, 2);
                var challenge = message.Child(9);
                challenge.Unique(1, 2);
                challenge.Unique(2, 2);
                lastChallenge = challenge;
                if (++attempts > 3) throw new CryptographicException("Login attempt limit");
                Login(challenge, "");
                continue;
            }
            if (message.Has(8) && !Active) {
                message.Unique(8, 2);
                var result = message.Child(8);
                var error = result.Text(1);
                // Login errors are checked in order: authenticator timeout, authenticator prompt,
                // throttled password, password access refused, then generic password or other
                // errors.
                if (error.Length > 0) {
                    if (error == "Время ожидания кода истекло. Повторите подключение.")
                        throw new AuthenticatorException(error);
                    if (error == "2FA Required" || error=="Wrong 2FA Code") {
                        RequestAuthenticator(error=="2FA Required" ? "":"Неверный код. Попробуйте ещё раз.");
                        continue;
                    }
                    if (error=="Password temporarily blocked; owner approval required") {
                        PasswordThrottled=true;
                        ForgetPendingPassword();
                        Report(ConnectionStage.Approval);
                        continue;
                    }
                    if (error=="No Password Access") {
                        Report(ConnectionStage.Approval);
                        continue;
                    }
                    // When a password prompt is still open and the last login carried no password,
                    // a password error refers to that empty placeholder login and is ignored.
                    // Otherwise a password error retries the challenge while attempts stays at 3
                    // or below, and anything else throws.
                    if (pendingPassword==null||lastLoginHadPassword||!error.Contains("password",StringComparison.OrdinalIgnoreCase)) {
                        if (lastChallenge is not null && error.Contains("password", StringComparison.OrdinalIgnoreCase) && ++attempts <= 3) { Login(lastChallenge, "Неверный пароль"); continue; }
                        throw new PeerLoginException(error);
                    }
                    continue;
                }
                // A successful result must have exactly one peer info child.
                result.Unique(2,2);
                var info = result.Child(2);
                PeerUser = info.Text(1); PeerHost = info.Text(2);
                // User and host names longer than 128 characters are rejected.
                if (PeerUser.Length>128||PeerHost.Length>128) throw new InvalidDataException("Peer name bounds");
                SasAvailable = info.Number(6) != 0;
                // The annotation capability field may only be 0 or 1.
                if (info.Has(66)) { info.Unique(66,0); if (info.Number(66)>1) throw new InvalidDataException("Annotation capability"); }
                AnnotationSupported = info.Number(66) == 1;
                // A capability value above uint.MaxValue throws OverflowException because of the
                // checked conversion.
                remoteFileClipboard=checked((uint)info.Number(64));
                ReadEncoders(info);
                // File sessions receive no desktop description and never enter the video stage.
                if (!files) {
                    SetDesktop(SoldeLin.Compatibility.DesktopInfo.Parse(info));
                    Report(ConnectionStage.Video);
                }
                Ready(false);
                // Any password still being typed is no longer needed, so it is dropped and zeroed
                // when it arrives.
                ForgetPendingPassword();
            } else if (Active && !files && message.Has(6)) Video(message.Child(6));
            else if (Active && files && (message.Has(17) || message.Has(18))) FileMessage?.Invoke(message);
            else if (Active && !files && message.Has(11)) {
                // Audio frames must be 1 to 65536 bytes even when audio is off; otherwise they are
                // dropped unless the Audio option and permission 3 are both on.
                var audio = message.Child(11).Bytes(1);
                if(audio.Length<1||audio.Length>65536)throw new InvalidDataException("Audio frame limit");
                if (Options.Audio && HasPermission(3)) AudioFrame?.Invoke(audio);
            }
            else if (Active && !files && message.Has(12)) { var shape=new RemoteCursor(message.Child(12)); lock(optionGate){if(cursorShapes.TryGetValue(shape.Id,out var old))cursorBytes-=old.Colors.Length;if(cursorShapes.Count>=32||cursorBytes+shape.Colors.Length>8*1024*1024){cursorShapes.Clear();cursorBytes=0;}cursorShapes[shape.Id]=shape;cursorBytes+=shape.Colors.Length;cursorId=shape.Id;}Cursor?.Invoke(shape); }
            else if (Active && !files && message.Has(13)) { var position=message.Child(13);int x=position.Signed(1),y=position.Signed(2);lock(optionGate){cursorX=x;cursorY=y;cursorPositionRevision++;}CursorPosition?.Invoke(x,y); }
            else if (Active && !files && message.Has(14)) { var active=message.Number(14); lock(optionGate)cursorId=active; CursorId?.Invoke(active); }
            else if (Active && !files && message.Has(16) && Options.Clipboard && HasPermission(2)) {
                // Field 5 selects the kind of payload: 0 is ordinary clipboard content, 64 is file
                // clipboard data (used only when FileClipboardEnabled), and any other value is
                // ignored.
                var packet=message.Child(16);
                if(packet.Number(5)==0)Clipboard?.Invoke(new ClipboardPacket(packet));
                else if(packet.Number(5)==64&&FileClipboardEnabled)
                    FileClipboard?.Invoke(FileClipboardProtocol.Read(packet));
            }
        }
    }

    /// <summary>
    /// Indices 9 and above are ignored. Permission 0 also updates control, and ControlChanged
    /// receives the combined CanControl value rather than the raw flag.
    /// </summary>
    private void Permission(Wire.Reader value) {
        var permission = value.Number(1);
        if (permission >= 9) return;
        var enabled = value.Number(2) != 0;
        lock (optionGate) permissions[(int)permission] = enabled;
        if (permission == 0) { control = enabled; ControlChanged?.Invoke(CanControl); }
        PermissionsChanged?.Invoke();
    }

    /// <summary>
    /// VP9 is always assumed; the flags in field 10 add H264 and VP8. The preferred kind is H264
    /// whenever it is present, otherwise VP9. The local list shadows the decoders field.
    /// </summary>
    private void ReadEncoders(Wire.Reader info) {
        var decoders = new List<VideoKind> { VideoKind.Vp9 };
        if (info.Has(10)) {
            var value = info.Child(10);
            if (value.Number(1) != 0) decoders.Add(VideoKind.H264);
            if (value.Number(3) != 0) decoders.Add(VideoKind.Vp8);
        }
        RemoteEncoders = new VideoCapabilities(decoders, decoders.Contains(VideoKind.H264)?VideoKind.H264:VideoKind.Vp9);
    }

    private void SetDesktop(SoldeLin.Compatibility.DesktopInfo info) { lock (optionGate) desktop=info; Desktop?.Invoke(info); }

    private void Misc(Wire.Reader misc) {
        // Timing fields 1–3 must each be at most 10000, field 4 must fit a long, and field 5 must
        // be 0 or 1. For example, fields 1=12, 2=5 and 3=3 make HostVideoCostMilliseconds 17 and
        // HostVideoSendMilliseconds 3.
        if(misc.Has(1002)){misc.Unique(1002,2);var timing=misc.Child(1002);for(int key=1;key<=3;key++){if(timing.Has(key))timing.Unique(key,0);if(timing.Number(key)>10000)throw new InvalidDataException("Video timing bounds");}if(timing.Has(4)){timing.Unique(4,0);if(timing.Number(4)>(ulong)long.MaxValue)throw new InvalidDataException("Video content counter bounds");}if(timing.Has(5)){timing.Unique(5,0);if(timing.Number(5)>1)throw new InvalidDataException("Video pacing bounds");}lock(optionGate){hostVideoCost=timing.Number(1)+timing.Number(2);hostVideoSend=timing.Number(3);if(timing.Has(4))hostContentChanges=(long)timing.Number(4);hostBudgetLimited=timing.Has(5)&&timing.Number(5)==1;hostVideoSample=Stopwatch.GetTimestamp();}}
        // Values above 2 are rejected before being published through Volatile.Write.
        if(misc.Has(1001)){misc.Unique(1001,0);var value=misc.Number(1001);if(value>2)throw new InvalidDataException("Desktop access state");Volatile.Write(ref desktopAccess,(int)value);}
        // Action notices are limited to 512 characters; empty notices are ignored, and non-empty
        // ones are counted against messageBudget before the event is raised.
        if (misc.Has(13)) { misc.Unique(13,2);var action=misc.Child(13).Text(3);if(action.Length>512)throw new InvalidDataException("Action notice limit");if(action.Length>0){messageBudget.Chat();ActionMessage?.Invoke(action);} }
        // A display switch must name an existing monitor with a size of 1–16384 in each dimension;
        // that monitor's entry is replaced and it becomes the current monitor in a new
        // DesktopInfo.
        if (misc.Has(5)) {
            var display = misc.Child(5);
            var requestedMonitor = display.Number(1);
            var requestedWidth = display.Number(4);
            var requestedHeight = display.Number(5);
            var info = DesktopInfo;
            if (info is null || requestedMonitor >= (ulong)info.Monitors.Length ||
                requestedWidth is < 1 or > 16384 || requestedHeight is < 1 or > 16384)
                throw new InvalidDataException("Display switch bounds");
            var monitors = info.Monitors;
            monitors[(int)requestedMonitor] = new DesktopMonitor(display.Signed(2), display.Signed(3),
                (int)requestedWidth, (int)requestedHeight, display.Number(6) != 0);
            SetDesktop(new SoldeLin.Compatibility.DesktopInfo(info.User, info.Host, info.Platform, monitors, (int)requestedMonitor));
        }
        if (misc.Has(8)) {
            var audio = misc.Child(8);
            var rate = audio.Number(1);
            var channels = audio.Number(2);
            // Only the listed sample rates and 1 or 2 channels are accepted.
            if ((rate is not (8000UL or 12000UL or 16000UL or 24000UL or 48000UL) ||
                 channels is not (1UL or 2UL))) throw new InvalidDataException("Audio format bounds");
            lock (optionGate) { audioRate=(int)rate; audioChannels=(int)channels; }
            AudioFormat?.Invoke((int)rate, (int)channels);
        }
        // The budget is charged before the 4096-character length check, so rejected chat messages
        // still count against it.
        if (misc.Has(4)) { messageBudget.Chat();var text=misc.Child(4).Text(1);if(text.Length>4096)throw new InvalidDataException("Chat length");Chat?.Invoke(text); }
    }

    /// <summary>
    /// Builds the reply to a login challenge. The authentication flags must stay the same across
    /// challenges. A prompt is needed when the challenge carries salt or challenge bytes, or when
    /// the host reports no permanent password.
    /// </summary>
    private void Login(Wire.Reader challenge, string error) {
        int? flags=PeerAuthenticationHints.Read(challenge);
        lock(optionGate){if(authenticationFlags.HasValue&&authenticationFlags!=flags)throw new InvalidDataException("Peer authentication mode changed");authenticationFlags=flags;}
        bool prompt=challenge.Bytes(1).Length!=0||challenge.Bytes(2).Length!=0||RemoteHasPermanentPassword==false;
        // The stored verifier path runs only when the host may have a permanent password. It
        // requires an encrypted channel with a verified peer key, and if the verifier returns null
        // it falls through to the interactive prompt.
        if(prompt&&RemoteHasPermanentPassword!=false&&StoredPasswordVerifier!=null){
            var salt=challenge.Bytes(1);
            byte[]? verifier=null, proof=null;
            try{if(!Encrypted||VerifiedPeerKey==null)throw new CryptographicException("Stored credential requires verified encrypted peer");
                verifier=StoredPasswordVerifier(salt,error);
                if(verifier!=null){
                    proof=Crypto.PasswordProofFromVerifier(verifier,challenge.Bytes(2));
                    SendProof(proof,true);
                    return;
                }
            }finally{Crypto.Clear(verifier);Crypto.Clear(proof);}
        }
        // With no prompt needed, or no password callback, an empty secret is sent.
        if (!prompt || password is null) { SendLogin(challenge, []); return; }
        Report(ConnectionStage.Password);
        pendingPassword = password(error) ?? throw new OperationCanceledException();
        // A prompt that completes synchronously is sent at once; a null result cancels the
        // connection.
        if (pendingPassword.IsCompleted) { var immediate=pendingPassword;pendingPassword=null;var supplied=immediate.GetAwaiter().GetResult();if(supplied==null)throw new OperationCanceledException();SendLogin(challenge,supplied); return; }
        // On a first attempt with the prompt still open, an empty login goes out right away, and
        // the result handler later ignores the password error it causes.
        if (error.Length == 0) SendLogin(challenge, []);
    }

    /// <summary>
    /// Drops any pending prompt, turns off control, and zeroes the stored credential under the
    /// lock.
    /// </summary>
    protected override void Revoke() { ForgetPendingPassword(); control = false; lock (optionGate) { if (credential is not null) Array.Clear(credential); credential = null; } }

    /// <summary>
    /// Always zeroes the caller's secret afterwards. A non-empty secret is first cloned into
    /// credential so that a linked session can reuse it.
    /// </summary>
    private void SendLogin(Wire.Reader challenge, char[] secret) {
        byte[]? proof = null;
        try {
            proof = Crypto.PasswordProof(secret, challenge.Bytes(1), challenge.Bytes(2));
            if (secret.Length != 0) { lock (optionGate) { if (credential is not null) Array.Clear(credential); credential=(char[])secret.Clone(); } }
            SendProof(proof, secret.Length != 0);
        } finally { Array.Clear(secret); Crypto.Clear(proof); }
    }

    private void SendProof(byte[] proof, bool supplied) {
        lastLoginHadPassword=supplied;
        // File sessions force Audio and Clipboard off and store that choice back into options.
        var sessionOptions = Options; if (files) { sessionOptions.Audio = false; sessionOptions.Clipboard = false; lock (optionGate) options = sessionOptions.Copy(); }
        // When no controller id was given, a random "connect-" GUID is sent instead; a zero usage
        // id is replaced by 1.
        var request = new Wire.Writer().Text(1, id).Bytes(2, proof).Text(4,controllerId??("connect-"+Guid.NewGuid().ToString())).Text(5,"EvveRa Linux")
            .Message(6, sessionOptions.Message(decoders, viewOnly)).Number(9,1).Number(10,UsageSessionId==0?1UL:UsageSessionId).Text(11,"1.5.0").Text(13,"Linux");
        // An empty child in field 7 marks the login request as a file-transfer session.
        if (files) request.Message(7, new Wire.Writer());
        peer!.Send(new Wire.Writer().Message(7, request).ToArray());
        Report(ConnectionStage.Approval);
    }

    /// <summary>
    /// Asks for an authenticator code. It gives up after five requests, waits at most 90 seconds or
    /// until stop, and zeroes any code that arrives after a timeout.
    /// </summary>
    private void RequestAuthenticator(string error) {
        RenewAuthenticationDeadline();
        if (AuthenticatorProvider is null||++authenticatorAttempts>5) throw new AuthenticatorException("Не удалось подтвердить вход. Повторите подключение и введите новый код с телефона.");
        Report(ConnectionStage.Password); ForgetPendingPassword();
        var request = AuthenticatorProvider(error) ?? throw new OperationCanceledException();
        if (WaitHandle.WaitAny(new[]{((IAsyncResult)request).AsyncWaitHandle,stopped},90000)!=0) { _=request.ContinueWith(t=>{if(t.Status==TaskStatus.RanToCompletion&&t.Result!=null)Array.Clear(t.Result,0,t.Result.Length);else if(t.IsFaulted)_=t.Exception;},TaskScheduler.Default);throw new AuthenticatorException("Время ожидания кода истекло. Повторите подключение."); }
        var secret = request.GetAwaiter().GetResult();
        try {
            if (secret is null) throw new OperationCanceledException();
            // Only codes of 6 or 32 characters are sent; the char array is zeroed in every case.
            if (secret.Length!=6&&secret.Length!=32) throw new ArgumentException("Код должен содержать 6 цифр или быть резервным кодом.");
            peer!.Send(new Wire.Writer().Message(27,new Wire.Writer().Text(1,new string(secret))).ToArray());
        } finally { if(secret!=null)Array.Clear(secret); }
    }

    /// <summary>
    /// Exactly one codec field (6, 10 or 12) may be present, and that codec must be one we can
    /// decode. Video for a display other than the current one (field 14) is dropped.
    /// </summary>
    private void Video(Wire.Reader video) {
        int kind = 0;
        foreach (var candidate in new[] { 6, 10, 12 }) if (video.Has(candidate)) { if (kind!=0) throw new InvalidDataException("Ambiguous video codec"); video.Unique(candidate,2); kind=candidate; }
        if (kind == 0 || !decoders.Supports((VideoKind)kind)) throw new InvalidDataException("Unadvertised video codec");
        var currentDesktop=DesktopInfo; if(currentDesktop!=null&&(long)video.Number(14)!=currentDesktop.Current) return;
        int total=0;
        Codec=(VideoKind)kind;
        // At most 64 frames per message, each 1 byte to 4 MiB. Received byte and frame counters
        // are updated before the events are raised.
        foreach (var field in video.Child(kind).Fields) if (field.Id == 1) {
            if(field.Type!=2||++total>64)throw new InvalidDataException("Video frame count");
            var reader = new Wire.Reader(field.Data);
            reader.Unique(1,2);
            var data=reader.Bytes(1);
            if(data.Length<1||data.Length>4 * 1024 * 1024)throw new InvalidDataException("Video frame size");
            Interlocked.Add(ref videoBytes,data.Length); Interlocked.Increment(ref videoFrames);
            EncodedVideo?.Invoke((VideoKind)kind,data,reader.Number(3),reader.Number(2)!=0);
            // Kind 10 frames also go to the dedicated H264 event after the generic one.
            if(kind==10)H264?.Invoke(data,reader.Number(3),reader.Number(2)!=0);
        }
        // A message that delivered at least one frame is acknowledged with control field 12.
        if(total>0)peer!.Send(new Wire.Writer().Message(19,new Wire.Writer().Number(12,1)).ToArray());
    }

    private Wire.Writer EffectiveVideoOptions(ViewerOptions value) {
        // In background mode the sent options are limited to 1 fps; the stored options keep their
        // own rate.
        var effective=value.Copy();if(videoBackground)effective.Fps=1;return effective.Message(decoders,viewOnly);
    }

    public void SetOptions(ViewerOptions value) {
        if (value is null) throw new ArgumentNullException(nameof(value));
        // The message is built once and discarded, so any exception it raises happens before any
        // state changes.
        value.Message(decoders, viewOnly);
        // Privacy requires permission 8 and BlockInput requires permission 7.
        if(value.Privacy==true&&!HasPermission(8))throw new InvalidOperationException("Requested remote permission is unavailable");
        if(value.BlockInput==true&&!HasPermission(7))throw new InvalidOperationException("Requested remote permission is unavailable");
        lock (optionGate) {
            options = value.Copy();
            // Sending under the lock keeps option updates from separate threads in the same order
            // they were stored.
            if (Active) peer!.Send(new Wire.Writer().Message(19, new Wire.Writer().Message(7, EffectiveVideoOptions(options))).ToArray());
        }
    }

    public void SetVideoBackground(bool background) {
        lock (optionGate) {
            // A call with an unchanged value sends nothing.
            if(videoBackground==background)return;videoBackground=background;
            if (Active) peer!.Send(new Wire.Writer().Message(19,new Wire.Writer().Message(7,EffectiveVideoOptions(options))).ToArray());
        }
    }

    public void SwitchMonitor(int index) {
        var info = DesktopInfo;
        if (!Active || info is null || index < 0 || index >= info.Monitors.Length)
            throw new ArgumentOutOfRangeException(nameof(index));
        // The new monitor index is sent twice, in control fields 5 and 30.
        peer!.Send(new Wire.Writer().Message(19, new Wire.Writer().Message(5,
            new Wire.Writer().Number(1, (uint)index))).ToArray());
        peer!.Send(new Wire.Writer().Message(19, new Wire.Writer().Message(30,
            new Wire.Writer().Number(3, (uint)index))).ToArray());
    }

    public void RefreshVideo() {
        if (Active) peer!.Send(new Wire.Writer().Message(19,new Wire.Writer().Number(10,1)).ToArray());
    }

    public void SendChat(string text) {
        if (!Active || text is null || text.Length < 1 || text.Length > 4096)
            throw new ArgumentException("Chat message");
        peer!.Send(new Wire.Writer().Message(19,new Wire.Writer().Message(4,new Wire.Writer().Text(1,text))).ToArray());
    }

    public void SendFileClipboard(byte[] bytes) {
        // Sending file clipboard data throws instead of being silently dropped when it is not
        // enabled.
        if(!FileClipboardEnabled)throw new IOException("File clipboard not permitted");
        peer!.Send(FileClipboardProtocol.Write(bytes));
    }

    public void SendClipboard(byte[]? text) {
        // Unlike the file variant, this returns silently when the session is inactive, the
        // clipboard option is off or permission 2 is missing; a null or over-1 MiB payload still
        // throws.
        if (!Active || !Options.Clipboard || !HasPermission(2)) return;
        if (text is null || text.Length > 1_048_576) throw new ArgumentException("Clipboard size");
        peer!.Send(new Wire.Writer().Message(16,new Wire.Writer().Bytes(2,text)).ToArray());
    }

    public void RestartRemote() {
        // Restarting the remote requires permission 5.
        if (!Active || !HasPermission(5)) throw new InvalidOperationException("Restart not allowed");
        peer!.Send(new Wire.Writer().Message(19,new Wire.Writer().Number(14,1)).ToArray());
    }

    public void SendFile(byte[] packet) {
        // Only file sessions may send packets; a packet may be at most 2 MiB and must contain
        // field 17 or 18.
        if (!Active || !files || packet is null || packet.Length > 2 * 1024 * 1024)
            throw new InvalidOperationException("File channel unavailable");
        var value = new Wire.Reader(packet);
        if (!value.Has(17) && !value.Has(18)) throw new ArgumentException("File message");
        peer!.Send(packet);
    }

    public bool TrySendAnnotation(DesktopAnnotation value) {
        if (value is null) throw new ArgumentNullException(nameof(value));
        // Returns false without sending anything when control, annotation support or desktop
        // access state rules it out.
        if (!CanAnnotate) return false;
        var info = DesktopInfo;
        // Except for Clear, the target monitor and its size must match the current display;
        // a mismatch returns false.
        if(value.Kind!=AnnotationKind.Clear)
            if(info is null||value.Monitor!=info.Current||
                value.Width!=info.Monitors[info.Current].Width||value.Height!=info.Monitors[info.Current].Height)return false;
        peer!.Send(new Wire.Writer().Message(19,new Wire.Writer().Bytes(1003,value.Encode())).ToArray());
        return true;
    }

    public void SendAnnotation(DesktopAnnotation value) {
        if(!TrySendAnnotation(value))throw new InvalidOperationException("Remote annotations unavailable or display changed");
    }

    public void Mouse(uint mask, int x, int y) {
        if (!CanControl) throw new InvalidOperationException("Remote control not authorized");
        // Only button masks in the range 0–255 are accepted.
        if (mask > 255) throw new ArgumentOutOfRangeException(nameof(mask));
        peer!.Send(new Wire.Writer().Message(10,new Wire.Writer().Number(1,mask).Signed(2,x).Signed(3,y)).ToArray());
    }

    /// <summary>
    /// Every keyboard send requires CanControl, just like Mouse.
    /// </summary>
    public void Text(string text) { if (!CanControl) throw new InvalidOperationException("Remote control not authorized"); peer!.Send(ViewerKeyboardEvent.Text(text)); }
    public void Key(uint key, bool down,bool press=false,bool windowsHotkey=false,uint mode=1) { if (!CanControl) throw new InvalidOperationException("Remote control not authorized"); peer!.Send(ViewerKeyboardEvent.Key(key,down,press,windowsHotkey,mode)); }
    public void ScanKey(uint scan,bool down,bool press=false) { if (!CanControl) throw new InvalidOperationException("Remote control not authorized"); peer!.Send(ViewerKeyboardEvent.Scan(scan,down,press)); }
    /// <summary>
    /// Bounds one relay attempt to 9 seconds. Channels opened during the attempt are tracked so
    /// that an expiry can dispose them; Complete ends the window and leaves the successful channel
    /// alone, and Dispose closes anything still tracked.
    /// </summary>
    private sealed class RelayNegotiation:IDisposable {
        private readonly Action<TlsChannel> owner; private readonly Timer deadline;
        private bool expired,completed,disposed;
        private readonly object gate=new();
        private readonly List<TlsChannel> channels=[];
        private readonly Stopwatch elapsed=Stopwatch.StartNew();public long Milliseconds=>elapsed.ElapsedMilliseconds;
        /// <summary>
        /// One-shot timer: after 9000 ms it calls Expire once.
        /// </summary>
        public RelayNegotiation(Action<TlsChannel> owner){this.owner=owner;deadline=new Timer(_=>Expire(),null,9000,Timeout.Infinite);}
        public bool Expired { get { lock (gate)return expired; } }
        private void Expire() {
            TlsChannel[] abort;
            lock (gate) {
                // An expiry that arrives after Complete or Dispose does nothing.
                if (disposed || completed) return;
                expired = true;abort = [.. channels];channels.Clear();
            }
            // Channels are disposed outside the lock so a slow close cannot block Track or
            // Complete.
            foreach (var channel in abort) channel.Dispose();
        }
        public void Track(TlsChannel channel) {
            // A channel opened after expiry, completion or disposal is closed at once and the
            // attempt fails with a timeout; otherwise it is tracked before the owner callback
            // runs.
            lock (gate) { if (disposed || completed || expired) { channel.Dispose(); throw new TimeoutException("Relay negotiation deadline"); } channels.Add(channel); }
            owner(channel);
        }
        public void Complete() {
            // Clearing the list makes a later Dispose leave the adopted channel open.
            lock (gate) { if (expired || disposed) throw new TimeoutException("Relay negotiation deadline"); completed = true; channels.Clear(); }
            deadline.Dispose();
        }
        public void Dispose() {
            TlsChannel[] abort;
            lock (gate) { if (disposed) return; disposed = true; abort = [.. channels]; channels.Clear(); }
            deadline.Dispose();foreach (var channel in abort) channel.Dispose();
        }
    }
}
