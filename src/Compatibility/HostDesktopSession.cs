/*
 * Runs the host side of one remote desktop connection. Execute reaches the viewer either directly
 * or through a relay, runs the key exchange, and then authorizes the viewer by password, owner
 * approval, or both, plus an optional authenticator code. After that it runs one of two loops: the
 * full desktop loop or the file-only loop. The Send and Capture methods are called from other
 * threads and do nothing or throw until authorization grants the matching right. The shared
 * desktop, monitor and permission state is guarded by inputGate. TryRetireUnpaired and the key
 * exchange race through peerExchangeState, so exactly one of them claims an unpaired session.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace SoldeLin.Compatibility;

public sealed class HostDesktopSession : DesktopSession, IIncomingPeer, IFileClipboardPeer, IAnnotationPeer
{
    /// <summary>
    /// Volatile so that other threads reading NegotiationStage see the stage Execute last entered.
    /// </summary>
    volatile string negotiationStage = "invitation";
    /// <summary>
    /// Creation time in Stopwatch ticks, used by TryRetireUnpaired for its eight second grace
    /// period.
    /// </summary>
    readonly long created = Stopwatch.GetTimestamp();
    /// <summary>
    /// Holds 0 while undecided, 1 once the key exchange has claimed the session, and -1 once it has
    /// been retired. Both sides switch it with CompareExchange from 0, so only the first one wins.
    /// </summary>
    int peerExchangeState;
    /// <summary>
    /// Disposes the session only if it is still open, at least 8 * Frequency ticks old, and wins
    /// the switch from 0 to -1 before Execute encrypts. For example, with a frequency of 10,000,000
    /// a session needs 80,000,000 elapsed ticks. Once Execute has set 1, this returns false.
    /// </summary>
    public bool TryRetireUnpaired()
    {
        if (IsClosed || Stopwatch.GetTimestamp() - created < 8 * Stopwatch.Frequency ||
            Interlocked.CompareExchange(ref peerExchangeState, -1, 0) != 0) return false;
        Dispose();
        return true;
    }
    public string? UsagePeer { get; private set; }
    public ulong UsageSessionId { get; private set; }
    public string NegotiationStage => negotiationStage;
    readonly DeviceIdentity identity;
    readonly RouteTable routes;
    readonly byte[] root;
    readonly RelayInvitation invitation;
    DesktopInfo desktop;
    int requestedMonitor;
    /// <summary>
    /// Rate limit for incoming chat; the desktop loop calls Chat() on it for each chat message.
    /// </summary>
    readonly MessageBudget messageBudget = new();
    readonly Func<string, Task<AccessDecision>> approval;
    readonly Func<string, Task<AccessDecision>>? fileApproval;
    /// <summary>
    /// The constructor copies this and permanent, and Execute wipes them right after handing them
    /// to HostAuthorization. Revoke wipes them again.
    /// </summary>
    readonly char[] password;
    readonly char[] permanent;
    readonly byte[]? legacyVerifier;
    readonly byte[]? legacySalt;
    /// <summary>
    /// Null until the key exchange has finished. Every rights check treats null as no access.
    /// </summary>
    HostAuthorization? authorization;
    readonly VideoCapabilities encoders;
    readonly bool passwordless;
    readonly bool passwordOrApproval;
    readonly Func<bool, AccessDecision>? passwordDecision;
    /// <summary>
    /// Locked because UpdateMonitorLayout and ConfirmMonitor replace desktop under the same gate.
    /// </summary>
    public DesktopInfo DesktopInfo { get { lock (inputGate) return desktop; } }
    /// <summary>
    /// A receive that was started on a worker thread while the owner's decision was pending. It
    /// must be consumed before any direct Receive, or that packet would be lost or read out of
    /// order.
    /// </summary>
    Task<byte[]>? pendingRead;
    public Func<string, bool>? VerifyAuthenticator;
    public Func<string?>? Admit;
    public bool SecureAttentionEnabled;
    public Func<bool>? CanRestart;
    public Action? RestartRequested;
    public Func<DesktopInfo>? PrepareDesktop;
    bool lockAfter;
    public CancellationToken ConsentCancellation => consentCancellation.Token;
    readonly object inputGate = new();
    readonly CancellationTokenSource consentCancellation = new();
    bool grantedControl;
    public Func<bool>? CanOfferFileTransfer;
    public Func<bool>? CanReceiveClipboardFiles;
    public Func<bool>? FileClipboardAvailable;
    bool audioApproved;
    bool clipboardApproved;
    bool recordingApproved;
    bool fileClipboardWanted;
    public bool AnnotationsEnabled;
    public Func<bool>? AnnotationDesktopAvailable;
    readonly AnnotationStore annotations = new(null);
    /// <summary>
    /// Incremented on a viewer refresh request and on each layout change, so readers can compare
    /// snapshots of RefreshVersion.
    /// </summary>
    int refreshVersion;
    public int RefreshVersion => Volatile.Read(ref refreshVersion);
    /// <summary>
    /// Returns the packet from the pending background receive when there is one and clears it;
    /// otherwise it blocks on a new receive of up to 64 KiB.
    /// </summary>
    private byte[] ReadPeer()
    {
        if (pendingRead is not { } task) return peer!.Receive(65536);
        pendingRead = null;
        return task.GetAwaiter().GetResult();
    }
    public bool FileTransfer { get; private set; }
    public string? FileRoot { get; private set; }
    public bool WriteFiles { get; private set; }
    public event Action<Wire.Reader>? FileMessage;
    public VideoKind SelectedCodec { get; private set; }
    public VideoKind RequestedCodec { get; private set; }
    /// <summary>
    /// True only when the viewer asked to lock (option 2 set to 2) and control was granted.
    /// </summary>
    public bool LockAfterDisconnect => lockAfter && grantedControl;
    public void ActionNotice(string text)
    {
        // Sends the text as field 3 inside message 13 inside message 19. It is dropped when the
        // session is not active.
        if (Active) peer!.Send(new Wire.Writer().Message(19, new Wire.Writer().Message(13,
            new Wire.Writer().Text(3, text))).ToArray());
    }
    /// <summary>
    /// Message 8 field 1 carries the refusal text, with a default when there is no reason.
    /// </summary>
    void Refuse(string? reason)
    {
        if (!IsClosed) peer!.Send(new Wire.Writer().Message(8, new Wire.Writer()
            .Text(1, reason ?? "Connection not allowed")).ToArray());
    }
    /// <summary>
    /// Admit returns null to admit the viewer; a non-null string is both the refusal and the text
    /// sent to the viewer. With no Admit delegate, only the closed state blocks.
    /// </summary>
    bool ReserveSlot()
    {
        var refusal = Admit?.Invoke();
        if (refusal is null) return !IsClosed;
        Refuse(refusal);
        return false;
    }
    public int RequestedFps { get; private set; }
    public int RequestedQuality { get; private set; }
    public int RequestedVideoBitrateKbps { get; private set; }
    bool audioWanted = true;
    bool clipboardWanted = true;
    bool desktopOwnerPresent = true;
    volatile bool keyboardWanted = true;
    bool? textFocus;
    /// <summary>
    /// Changes the flag under the lock but sends permissions outside it, and only when the value
    /// actually changed and the session is active. This re-announces clipboard (2), audio (3) and
    /// files (4).
    /// </summary>
    public void SetDesktopOwnerPresent(bool present)
    {
        bool changed;
        lock (inputGate)
        {
            changed = desktopOwnerPresent != present;
            desktopOwnerPresent = present;
        }
        if (changed && Active)
        {
            Permission(2, present && clipboardApproved);
            Permission(3, present && audioApproved);
            Permission(4, present && fileApproval is not null &&
                (CanOfferFileTransfer is null || CanOfferFileTransfer()));
        }
    }
    public bool PermanentAuthenticated => authorization?.PermanentAuthenticated == true;
    /// <summary>
    /// Combines the session state, the viewer's keyboard option and the control right from
    /// authorization.
    /// </summary>
    public bool CanApplyInput => Active && keyboardWanted && authorization?.CanInput == true;
    public bool IncludeCursor { get; private set; }
    public bool AudioEnabled { get { lock (inputGate) return Active && desktopOwnerPresent && audioApproved && audioWanted; } }
    public bool ClipboardEnabled { get { lock (inputGate) return Active && desktopOwnerPresent && clipboardApproved && clipboardWanted; } }
    public event Action<ClipboardPacket>? Clipboard;
    public event Action<byte[]>? FileClipboard;
    /// <summary>
    /// Needs CanOfferFileTransfer to be set and to return true, while a missing
    /// FileClipboardAvailable counts as available.
    /// </summary>
    public bool FileClipboardEnabled => ClipboardEnabled && fileClipboardWanted &&
        CanOfferFileTransfer?.Invoke() == true && FileClipboardAvailable?.Invoke() != false;
    public event Action<string>? Chat;
    public event Action<Wire.Reader>? Input;
    public event Action? ControlRevoked;
    public event Action? AnnotationChanged;
    /// <summary>
    /// Annotations are reported as editable only while the viewer can apply input and the
    /// annotation desktop is not reported unavailable.
    /// </summary>
    public AnnotationSnapshot AnnotationState => annotations.Snapshot(
        Active && CanApplyInput && AnnotationDesktopAvailable?.Invoke() != false);
    void ClearAnnotations()
    {
        annotations.Clear();
        AnnotationChanged?.Invoke();
    }
    /// <summary>
    /// Parses outside the lock and applies under it against the current desktop, so a concurrent
    /// monitor change cannot interleave. The event is raised only when the store reports a change.
    /// </summary>
    void ReceiveAnnotation(byte[] bytes)
    {
        if (!AnnotationsEnabled) return;
        var annotation = DesktopAnnotation.Parse(bytes);
        lock (inputGate)
        {
            if (annotations.Apply(annotation, desktop, CanApplyInput,
                    AnnotationDesktopAvailable?.Invoke() != false))
                AnnotationChanged?.Invoke();
        }
    }
    /// <summary>
    /// Copies every array argument, so this session's wiping never touches the caller's buffers.
    /// </summary>
    public HostDesktopSession(DeviceIdentity identity, RouteTable routes,
        byte[] registrarPublic, RelayInvitation invitation, DesktopInfo desktop,
        char[] password, Func<string, Task<AccessDecision>> approval,
        VideoCapabilities? encoders = null,
        char[]? permanent = null,
        Func<string, Task<AccessDecision>>? fileApproval = null,
        bool passwordless = false,
        bool passwordOrApproval = false,
        Func<bool, AccessDecision>? passwordDecision = null,
        byte[]? legacyVerifier = null,
        byte[]? legacySalt = null)
    {
        // A registrar key must be exactly 32 bytes and a password at most 4096 chars.
        if (identity is null || routes is null || registrarPublic is not { Length: 32 } ||
            invitation is null || desktop is null || password is null || password.Length > 4096)
            throw new ArgumentException("Host session settings");
        // An imported verifier must be 32 bytes with a salt of 1 to 4096 bytes, and cannot be
        // combined with passwordless mode or a non-empty permanent password.
        if (legacyVerifier is not null &&
            (legacyVerifier.Length != 32 || legacySalt is not { Length: >= 1 and <= 4096 } ||
             passwordless || permanent is { Length: > 0 }))
            throw new ArgumentException("Imported host password");
        this.legacyVerifier = legacyVerifier?.ToArray();
        this.legacySalt = legacySalt?.ToArray();
        this.identity = identity;
        this.routes = routes;
        root = registrarPublic.ToArray();
        this.invitation = invitation;
        this.desktop = desktop;
        requestedMonitor = desktop.Current;
        this.password = password.ToArray();
        this.permanent = permanent?.ToArray() ?? [];
        this.approval = approval;
        this.fileApproval = fileApproval;
        this.passwordless = passwordless;
        this.passwordOrApproval = passwordOrApproval;
        this.passwordDecision = passwordDecision;
        // Checked after the assignments, so an invalid call throws before Execute can ever run.
        if (passwordOrApproval && passwordDecision is null)
            throw new ArgumentException("Missing password access policy");
        // Without encoder capabilities, the host offers H.264 only.
        this.encoders = encoders ?? VideoCapabilities.H264Only();
    }
    protected override void Execute()
    {
        // A direct invitation uses traversal to the given address. Otherwise the host joins the
        // relay route and announces itself with message 18, which carries the invitation id and
        // the base64 registrar key.
        if (invitation.Direct)
        {
            negotiationStage = "direct-connect";
            peer = DirectTraversal.AcceptHost(identity, routes, invitation.Address!, invitation.Local!,
                invitation.RelayName!, Track);
        }
        else
        {
            negotiationStage = "relay-join";
            invitation.Acknowledge(identity.Id, routes, Track);
            peer = Open(invitation.Route!);
            // 30 seconds for the relay join and key exchange; this is raised to 120 seconds during
            // authorization.
            peer.Timeout(30000);
            peer.Send(new Wire.Writer().Message(18, new Wire.Writer().Text(2, invitation.Uuid)
                .Text(6, Convert.ToBase64String(root!))).ToArray());
            // The proof is bound to the string made of "relay-host:" and the invitation id, so it
            // is only valid for this join.
            if (invitation.Route!.RequireIdentityProof)
                EndpointProof.Respond(peer, new Wire.Reader(peer.Receive(4096)), identity,
                    "relay-host:" + invitation.Uuid);
        }
        negotiationStage = "key-exchange";
        // The seed is wiped in the finally block whether or not the handshake succeeds.
        var seed = identity.Seed;
        Records secured;
        try
        {
            using var handshake = new HostHandshake(identity.Id, seed);
            peer.Send(handshake.Hello);
            secured = handshake.Accept(peer.Receive(65536));
            try
            {
                // Claims the session against TryRetireUnpaired. If retirement already set -1, the
                // handshake is abandoned, and secured is disposed on any failure before peer takes
                // ownership of it.
                if (Interlocked.CompareExchange(ref peerExchangeState, 1, 0) != 0)
                    throw new OperationCanceledException("Unpaired offer retired");
                peer.Encrypt(secured);
            }
            catch { secured.Dispose(); throw; }
        }
        finally { Crypto.Clear(seed); }
        // HostAuthorization receives the secrets, after which the local copies are wiped at once.
        authorization = new HostAuthorization(identity.Id, password, permanent, passwordless,
            legacyVerifier, legacySalt, passwordOrApproval);
        Crypto.Clear(legacyVerifier!); Crypto.Clear(legacySalt!);
        Array.Clear(password, 0, password.Length); Array.Clear(permanent, 0, permanent.Length);
        // Dispose may have run during the handshake; authorization is then released instead of
        // being left behind.
        if (IsClosed) { authorization.Dispose(); throw new OperationCanceledException(); }
        negotiationStage = "password-or-owner";
        peer.Timeout(120000);
        peer.Send(authorization.Challenge);
        KeepAlive(true);
        string label = "";
        byte[]? login = null;
        long token = 0;
        AccessDecision? passwordOwnerDecision = null;
        Task<AccessDecision>? passwordOwnerTask = null;
        byte[]? passwordOwnerLogin = null;
        bool? fileLogin = null;
        bool throttledRetry = false;
        int loginAttempts = 0;
        var authenticationBudget = new AuthenticationBudget();
        // Fires once after 90 seconds. If ExpirePasswordWait reports that the wait expired, it
        // sends a notice and disposes the session; any exception also disposes.
        using var passwordTimer = new Timer(_ =>
        {
            try { if (authorization.ExpirePasswordWait(() => peer!.Send(new Wire.Writer().Message(8,
                new Wire.Writer().Text(1, "Время ожидания ввода пароля истекло. Повторите ввод.")).ToArray())))
                    Dispose(); } catch { Dispose(); }
        }, null, 90_000, Timeout.Infinite);
        // Reads login messages until consent is required or the owner has decided. While an owner
        // approval task is pending, each pass waits for the owner, the next peer packet, or the
        // stop signal.
        while (true)
        {
            if (passwordOwnerTask is not null)
            {
                if (pendingRead is null)
                {
                    // Observing the exception keeps a faulted background receive from surfacing as
                    // an unobserved task exception.
                    pendingRead = Task.Run(() => peer!.Receive(65536));
                    pendingRead.ContinueWith(static task => _ = task.Exception,
                        TaskContinuationOptions.OnlyOnFaulted);
                }
                // WaitAny returns 0 for the owner decision, 1 for a packet, 2 for stopped, or
                // WaitTimeout after 90 seconds. Every result except 0 and 1 ends authorization at
                // the check below.
                int wake = WaitHandle.WaitAny([((IAsyncResult)passwordOwnerTask).AsyncWaitHandle,
                    ((IAsyncResult)pendingRead).AsyncWaitHandle, stopped], 90_000);
                if (wake == 0)
                {
                    passwordOwnerDecision = passwordOwnerTask.GetAwaiter().GetResult();
                    // These two refusals are transient. If the last password was throttled, the
                    // host refuses. Otherwise the task is dropped, so a later wrong password can
                    // start a new owner request.
                    if (passwordOwnerDecision is { Refusal:
                        "Another connection is awaiting approval" or
                        "Local approval is unavailable" })
                    {
                        if (throttledRetry) Refuse(passwordOwnerDecision.Refusal);
                        else { passwordOwnerTask = null; passwordOwnerDecision = null; continue; }
                        return;
                    }
                    // A file login needs the Files right; a desktop login needs View.
                    if (passwordOwnerDecision is null || (fileLogin == true
                        ? !passwordOwnerDecision.Files : !passwordOwnerDecision.View))
                    { Refuse(passwordOwnerDecision?.Refusal); return; }
                    // Uses the login that started the owner request, not the latest packet.
                    login = passwordOwnerLogin;
                    token = authorization.RequestConsentAfterLocalApproval(login!, out label,
                        fileApproval is not null);
                    break;
                }
                if (wake != 1) throw new OperationCanceledException("Authorization ended");
            }
            // Reached after wake 1 or when nothing is pending; ReadPeer consumes the completed
            // background receive first.
            login = ReadPeer();
            // Every login-phase packet, including common ones, counts against the authentication
            // budget.
            authenticationBudget.Receive(login.Length);
            var common = new Wire.Reader(login);
            if (Common(common, true)) {
                if (IsClosed) throw new OperationCanceledException();
                continue;
            }
            if (common.Has(7))
            {
                // At most 64 login messages per connection.
                if (++loginAttempts > 64) throw new InvalidDataException("Login message limit");
                var login_result = authorization.ReceiveLogin(login, out token, out label,
                    fileApproval is not null, passwordOrApproval);
                throttledRetry = login_result == HostLoginResult.PasswordThrottled;
                var loginMessage = common.Child(7);
                bool isFileLogin = loginMessage.Has(7);
                // The first login fixes whether this is a file or a desktop session. Switching
                // modes later is treated as a protocol violation.
                if (fileLogin is { } expectedFileLogin && expectedFileLogin != isFileLogin)
                    throw new CryptographicException("Login mode changed");
                fileLogin = isFileLogin;
                // Only ConsentRequired leaves the loop, and it carries the token and label used
                // for approval.
                if (login_result == HostLoginResult.ConsentRequired) break;
                peer.Send(new Wire.Writer().Message(8, new Wire.Writer().Text(1,
                    login_result == HostLoginResult.PasswordThrottled
                        ? "Password temporarily blocked; owner approval required"
                        : login_result == HostLoginResult.AwaitingPassword
                            ? "Empty Password"
                            : "Wrong Password")).ToArray());
                // Only the first failed attempt starts an owner request. With no approval delegate
                // for the mode, an all-false decision stands in, and it is refused at the check
                // above.
                if (passwordOrApproval && passwordOwnerTask is null)
                {
                    passwordOwnerLogin = login;
                    var ownerApproval = isFileLogin ? fileApproval : approval;
                    passwordOwnerTask = ownerApproval?.Invoke(label) ?? Task.FromResult(new AccessDecision
                        (false, false, false, false, false, false, null, false, null));
                }
            }
        }
        // login now holds the accepted login. Field 4 of its field 7 names the usage peer and
        // field 10 the session id.
        var login_message = new Wire.Reader(login).Child(7);
        UsagePeer = login_message.Text(4);
        UsageSessionId = login_message.Number(10);
        negotiationStage = "authorize";
        FileTransfer = new Wire.Reader(login!).Child(7).Has(7);
        if (FileTransfer)
        {
            // In password-or-approval mode, a successful password uses passwordDecision(true) for
            // files; otherwise RunFiles asks fileApproval.
            RunFiles(token, label, passwordOwnerDecision ?? (passwordOrApproval ?
                passwordDecision!(true) : null));
            return;
        }
        var options = new Wire.Reader(login).Child(7).Child(6);
        // A viewer that lists no capabilities is assumed to decode VP9 only.
        var viewerEncoders = options.Has(10) ? VideoCapabilities.Read(options.Child(10)) :
            new VideoCapabilities([VideoKind.Vp9], VideoKind.Vp9);
        try { SelectedCodec = RequestedCodec = VideoCapabilities.Select(encoders, viewerEncoders); }
        catch (InvalidDataException)
        {
            peer.Send(new Wire.Writer().Message(8, new Wire.Writer().Text(1,
                "No common video codec. Update SoldeLin.")).ToArray());
            throw;
        }
        // Defaults of 30 fps and quality 70 apply unless the login options override them.
        RequestedFps = 30; RequestedQuality = 70;
        ReadOptions(options);
        // Precedence is the owner's decision from the password-or-approval path, then
        // passwordDecision(false), then the interactive approval. A missing approval delegate
        // yields an all-false decision and is refused.
        var accepted = passwordOwnerDecision ?? (passwordOrApproval ? passwordDecision!(false) :
            approval is null ? new AccessDecision(false, false, false, false, false, false, null, false, null) :
            Await(approval(label)));
        // Signals ConsentCancellation, so any consent prompt still open is withdrawn.
        consentCancellation.Cancel();
        if (accepted is null || !accepted.View || IsClosed)
        {
            Refuse(accepted?.Refusal); return;
        }
        // The token must still match the consent HostAuthorization issued; otherwise the session
        // ends.
        if (!authorization.Approve(token, accepted.Control)) throw new CryptographicException("Stale consent");
        grantedControl = accepted.Control;
        audioApproved = accepted.Audio;
        clipboardApproved = accepted.Clipboard;
        recordingApproved = accepted.Recording;
        // The authenticator check happens after approval and before a slot is reserved.
        RequireAuthenticator();
        if (!ReserveSlot()) return;
        // PrepareDesktop may return a different desktop, so the requested monitor is reset to its
        // current one.
        if (PrepareDesktop is not null)
        {
            desktop = PrepareDesktop();
            requestedMonitor = desktop.Current;
        }
        peer.Send(desktop.LoginResponse(encoders, SecureAttentionEnabled,
            fileClipboardWanted && clipboardApproved && CanOfferFileTransfer?.Invoke() == true &&
                FileClipboardAvailable?.Invoke() != false, CanReceiveClipboardFiles?.Invoke() == true,
            AnnotationsEnabled));
        // Announces each permission kind. 0 is input, 2 clipboard, 3 audio, 4 files, 5 restart and
        // 6 recording, while 7 and 8 fall through to the kind 6 test and are always sent as
        // disabled.
        foreach (int kind in new[] { 0, 2, 3, 4, 5, 6, 7, 8 })
            Permission(kind, kind == 0
                ? authorization.CanInput && keyboardWanted
                : kind == 2
                    ? desktopOwnerPresent && clipboardApproved
                    : kind == 3
                        ? desktopOwnerPresent && audioApproved
                        : kind == 4
                            ? fileApproval is not null && (CanOfferFileTransfer is null ||
                              CanOfferFileTransfer())
                            : kind == 5
                                ? authorization.CanInput && keyboardWanted &&
                                  CanRestart?.Invoke() == true
                                : kind == 6 && recordingApproved);
        negotiationStage = "desktop";
        Ready(true);
        while (!IsClosed)
        {
            // Desktop packets may be up to 16 MiB.
            var packet = new Wire.Reader(pendingRead is null ? peer.Receive(16777216) : ReadPeer());
            if (Common(packet, true)) continue;
            // Input is checked and raised under the lock, so RevokeControl cannot slip between the
            // rights check and the handler.
            if (packet.Has(10) || packet.Has(15)) lock (inputGate)
                    { if (Active && authorization.CanInput && keyboardWanted) { ValidateInput(packet); Input?.Invoke(packet); } }
            if (packet.Has(19))
            {
                var message = packet.Child(19);
                if (message.Has(1003))
                {
                    message.Unique(1003, 2);
                    ReceiveAnnotation(message.Bytes(1003));
                }
                if (message.Has(10))
                {
                    message.Unique(10, 0);
                    // Any non-zero refresh value bumps RefreshVersion; zero is ignored.
                    if (message.Number(10) != 0) Interlocked.Increment(ref refreshVersion);
                }
                if (message.Has(30))
                {
                    message.Unique(30, 2);
                    ReadCaptureSelection(message.Child(30));
                }
                // Only records the viewer's choice after a bounds check. The capture side applies
                // it later through ConfirmMonitor.
                if (message.Has(5))
                {
                    message.Unique(5, 2);
                    var monitor = message.Child(5); if (monitor.Has(1)) monitor.Unique(1, 0);
                    ulong selected = monitor.Number(1);
                    lock (inputGate)
                    {
                        if (selected >= (ulong)desktop.Monitors.Length)
                            throw new InvalidDataException("Monitor selection bounds");
                        requestedMonitor = (int)selected;
                    }
                }
                if (message.Has(14))
                {
                    message.Unique(14, 0);
                    if (message.Number(14) != 0)
                    {
                        // A restart needs live input rights, a CanRestart that says yes, and a
                        // handler. Failures from the system become a notice to the viewer instead
                        // of ending the session.
                        if (CanApplyInput && CanRestart?.Invoke() == true && RestartRequested is not null)
                        {
                            try { RestartRequested(); }
                            catch (Exception error) when (
                                error is System.ComponentModel.Win32Exception or
                                         UnauthorizedAccessException or
                                         InvalidOperationException)
                            { ActionNotice("Система не разрешила перезапуск. Проверьте разрешения на удалённом компьютере."); }
                        }
                        else ActionNotice("Перезапуск недоступен. Требуется установленная служба и разрешение на управление.");
                    }
                }
                if (message.Has(7)) ApplyLiveOptions(message.Child(7));
                // The chat budget is charged before parsing, and text over 4096 chars ends the
                // session.
                if (message.Has(4))
                {
                    messageBudget.Chat();
                    var chat = message.Child(4).Text(1);
                    if (chat.Length > 4096) throw new InvalidDataException("Chat length");
                    Chat?.Invoke(chat);
                }
            }
            // Field 5 of the clipboard packet selects the payload: 0 is ordinary clipboard data
            // and 64 is the file clipboard, which also needs FileClipboardEnabled. Other values
            // are ignored.
            if (packet.Has(16) && ClipboardEnabled)
            {
                var clipboard = packet.Child(16);
                if (clipboard.Number(5) == 0) Clipboard?.Invoke(new ClipboardPacket(clipboard));
                else if (clipboard.Number(5) == 64 && FileClipboardEnabled)
                    FileClipboard?.Invoke(FileClipboardProtocol.Read(clipboard));
            }
        }
    }
    /// <summary>
    /// Accepts fields 1 to 3, each as one varint or as a packed run of at most 320 bytes (32
    /// varints of at most 10 bytes each). Across all fields, at most 32 ids are allowed, and each
    /// must be below the monitor count. Only field 3 ids are collected. With two monitors, a field
    /// 3 carrying [1] sets requestedMonitor to 1, while [0, 1] leaves it unchanged.
    /// </summary>
    void ReadCaptureSelection(Wire.Reader value)
    {
        var values = new List<int>();
        int seen = 0;
        foreach (var field in value.Fields)
        {
            if (field.Id < 1 || field.Id > 3) continue;
            var ids = new List<ulong>();
            if (field.Type == 0) ids.Add(field.Number);
            else if (field.Type == 2)
            {
                if (field.Data.Length > 10 * 32)
                    throw new InvalidDataException("Display selection size");
                using var stream = new MemoryStream(field.Data);
                while (stream.Position < stream.Length)
                {
                    if (ids.Count >= 32)
                        throw new InvalidDataException("Display selection count");
                    ids.Add(Wire.ReadVarint(stream));
                }
            }
            else throw new InvalidDataException("Display selection type");
            foreach (ulong id in ids)
            {
                if (++seen > 32 || id >= (ulong)desktop.Monitors.Length)
                    throw new InvalidDataException("Display selection bounds");
                if (field.Id == 3) values.Add((int)id);
            }
        }
        if (values.Count == 1) lock (inputGate) requestedMonitor = values[0];
    }
    /// <summary>
    /// Follows the same order as the desktop path: the decision, a cancelled consent prompt, token
    /// approval with no control, the authenticator, then a slot. A missing or empty FileRoot is
    /// refused.
    /// </summary>
    void RunFiles(long token, string label, AccessDecision? accepted = null)
    {
        var decision = accepted ?? (fileApproval is null ? null : Await(fileApproval(label)));
        consentCancellation.Cancel();
        if (decision is null || !decision.Files || string.IsNullOrEmpty(decision.FileRoot) || IsClosed)
        { Refuse(decision?.Refusal); return; }
        if (!authorization!.Approve(token, false)) throw new CryptographicException("Stale file consent");
        RequireAuthenticator();
        FileRoot = decision.FileRoot;
        WriteFiles = decision.WriteFiles;
        if (!ReserveSlot()) return;
        // The file login response carries only the user, host, platform and version fields, with
        // no codec or monitor data.
        peer!.Send(new Wire.Writer().Message(8, new Wire.Writer().Message(2,
            new Wire.Writer().Text(1, desktop.User).Text(2, desktop.Host).Text(3, desktop.Platform)
            .Text(7, "1.5.0"))).ToArray());
        negotiationStage = "files";
        Ready(true);
        while (!IsClosed)
        {
            var packet = new Wire.Reader(pendingRead is null ? peer.Receive(16777216) : ReadPeer());
            if (Common(packet, true)) continue;
            // File packets (17 or 18) go to FileMessage. Desktop-only kinds end the session, and
            // anything else is skipped.
            if (packet.Has(17) || packet.Has(18)) { FileMessage?.Invoke(packet); continue; }
            if (packet.Has(10) || packet.Has(15) || packet.Has(6) || packet.Has(11) || packet.Has(16))
                    throw new InvalidDataException("Desktop data on file-only session");
        }
    }
    /// <summary>
    /// Does nothing without a verifier. Otherwise it asks for a code and allows 90 seconds, 64
    /// non-common messages and 5 wrong codes before ending the session. The timer is disposed once
    /// a code is accepted.
    /// </summary>
    void RequireAuthenticator()
    {
        if (VerifyAuthenticator is null) return;
        RenewAuthenticationDeadline();
        negotiationStage = "authenticator";
        peer!.Send(new Wire.Writer().Message(8, new Wire.Writer()
            .Text(1, "2FA Required")).ToArray());
        using var authenticatorTimer = new Timer(_ =>
        {
            try { peer!.Send(new Wire.Writer().Message(8, new Wire.Writer().Text(1,
                "Время ожидания кода истекло. Повторите подключение.")).ToArray()); } catch { }
            Dispose();
        }, null, 90_000, Timeout.Infinite);
        int messages = 0;
        int attempts = 0;
        while (!IsClosed)
        {
            var packet = new Wire.Reader(ReadPeer());
            if (Common(packet, true)) continue;
            if (++messages > 64) throw new InvalidDataException("Authenticator message budget");
            // Packets without field 27 are skipped, but they still count against the message
            // budget.
            if (!packet.Has(27)) continue;
            packet.Unique(27, 2);
            var authenticator = packet.Child(27);
            authenticator.Unique(1, 2);
            string code = authenticator.Text(1);
            if (code.Length > 32) throw new InvalidDataException("Authenticator code bounds");
            if (VerifyAuthenticator(code)) return;
            peer!.Send(new Wire.Writer().Message(8, new Wire.Writer().Text(1, "Wrong 2FA Code")).ToArray());
            if (++attempts >= 5) throw new CryptographicException("Authenticator attempts exhausted");
        }
        throw new OperationCanceledException();
    }
    /// <summary>
    /// Rejects packets over 2 MiB, and any packet that is not a file message (17 or 18).
    /// </summary>
    public void SendFile(byte[] packet)
    {
        if (!Active || !FileTransfer || packet is null || packet.Length > 2097152)
            throw new InvalidOperationException("File channel unavailable");
        var parsed = new Wire.Reader(packet);
        if (!parsed.Has(17) && !parsed.Has(18)) throw new ArgumentException("File packet");
        peer!.Send(packet);
    }
    /// <summary>
    /// Detects the change from controllable to not controllable under the lock, clearing
    /// annotations and raising ControlRevoked. Permission 0 is resent outside the lock in every
    /// case.
    /// </summary>
    void ApplyLiveOptions(Wire.Reader options)
    {
        lock (inputGate)
        {
            bool wasControlled = CanApplyInput;
            ReadOptions(options);
            if (wasControlled && !CanApplyInput)
            {
                ClearAnnotations();
                ControlRevoked?.Invoke();
            }
        }
        Permission(0, CanApplyInput);
    }
    /// <summary>
    /// Validates viewer options and applies them in place. It is used both at login and for live
    /// changes.
    /// </summary>
    void ReadOptions(Wire.Reader value)
    {
        if (value.Has(65))
        {
            value.Unique(65, 0);
            ulong bitrate = value.Number(65);
            // 0 or 128 to 5000 kbps is allowed; for example, 100 is rejected.
            if (bitrate > 5000 || bitrate > 0 && bitrate < 128) throw new InvalidDataException("Video bitrate bounds");
            RequestedVideoBitrateKbps = (int)bitrate;
        }
        if (value.Has(64))
        {
            value.Unique(64, 0);
            fileClipboardWanted = value.Number(64) == 1;
        }
        if (value.Has(2)) { value.Unique(2, 0); if (value.Number(2) > 2) throw new InvalidDataException("Lock option"); lockAfter = value.Number(2) == 2; }
        // For fields 7, 8 and 12, only the value 2 turns audio, clipboard or keyboard off; field 3
        // set to 1 hides the cursor.
        audioWanted = value.Number(7) != 2;
        clipboardWanted = value.Number(8) != 2;
        keyboardWanted = value.Number(12) != 2;
        IncludeCursor = value.Number(3) != 1;
        if (value.Has(11))
        {
            ulong fps = value.Number(11);
            // Rejects 0 and anything above 60.
            if (fps is < 1 or > 60) throw new InvalidDataException("Frame rate bounds");
            RequestedFps = (int)fps;
        }
        if (value.Has(1))
        {
            ulong mode = value.Number(1);
            if (mode is not 0 and not 2 and not 3 and not 4) throw new InvalidDataException("Quality mode");
            // Mode 4 maps to 90, mode 2 to 35, and modes 0 and 3 to 70. Mode 0 may override this
            // with field 6 shifted right by 8, so 0x3200 gives 50.
            RequestedQuality = mode == 4 ? 90 : mode == 2 ? 35 : 70;
            if (mode == 0 && value.Has(6))
            {
                ulong quality = value.Number(6) >> 8;
                if (quality is < 1 or > 100) throw new InvalidDataException("Custom quality bounds");
                RequestedQuality = (int)quality;
            }
        }
        // Only RequestedCodec changes here; SelectedCodec follows through SetCaptureCodec.
        if (value.Has(10))
            RequestedCodec = VideoCapabilities.Select(encoders, VideoCapabilities.Read(value.Child(10)));
    }
    public void SetCaptureCodec(VideoKind kind)
    {
        if (!encoders.Supports(kind)) throw new InvalidDataException("Capture codec");
        SelectedCodec = kind;
    }
    /// <summary>
    /// Runs the capture callback under the lock, so it only happens while audio is still permitted.
    /// </summary>
    public byte[]? CaptureAudio(Func<byte[]?> capture)
    {
        lock (inputGate)
            return AudioEnabled && authorization?.CanCapture == true ? capture() : null;
    }
    public void SendAudioFormat()
    {
        // Announces 48,000 Hz and 2 channels.
        if (AudioEnabled) peer!.Send(new Wire.Writer().Message(19,
            new Wire.Writer().Message(8, new Wire.Writer()
                .Number(1, 48_000).Number(2, 2))).ToArray());
    }
    public void DisableAudio()
    {
        lock (inputGate) audioApproved = false;
        if (Active) Permission(3, false);
    }
    public void SendAudio(byte[] bytes)
    {
        if (bytes is not { Length: >= 1 and <= 65536 }) throw new ArgumentException("Audio frame");
        lock (inputGate)
            if (AudioEnabled) peer!.Send(new Wire.Writer().Message(11,
                new Wire.Writer().Bytes(1, bytes)).ToArray());
    }
    /// <summary>
    /// Throws when not permitted, unlike SendClipboard, which silently drops.
    /// </summary>
    public void SendFileClipboard(byte[] bytes)
    {
        lock (inputGate)
        {
            if (!FileClipboardEnabled) throw new IOException("File clipboard not permitted");
            peer!.Send(FileClipboardProtocol.Write(bytes));
        }
    }
    public void SendClipboard(byte[] bytes)
    {
        // Payloads over 1 MiB throw; when the clipboard is disabled, the send is skipped.
        if (bytes is null || bytes.Length > 1048576) throw new ArgumentException("Clipboard size");
        lock (inputGate) if (ClipboardEnabled) peer!.Send(new Wire.Writer().Message(16,
                new Wire.Writer().Bytes(2, bytes)).ToArray());
    }
    public void SendChat(string text)
    {
        if (!Active || text is null || text.Length is < 1 or > 4096) throw new ArgumentException("Chat message");
        peer!.Send(new Wire.Writer().Message(19, new Wire.Writer().Message(4,
            new Wire.Writer().Text(1, text))).ToArray());
    }
    public void SendVideoTiming(double capture, double encode, double send)
        => SendVideoTiming(capture, encode, send, -1);
    public void SendVideoTiming(double capture, double encode, double send,
        long contentChanges)
        => SendVideoTiming(capture, encode, send, contentChanges, false);
    /// <summary>
    /// Each timing is rounded and clamped to 0..10000, so 12.6 becomes 13 and -3 becomes 0. A
    /// negative contentChanges omits fields 4 and 5, which is what the shorter overloads pass.
    /// </summary>
    public void SendVideoTiming(double capture, double encode, double send,
        long contentChanges, bool budgetLimited)
    {
        if (!Active || FileTransfer) return;
        static ulong Micro(double value)
            => (ulong)Math.Max(0, Math.Min(10_000, Math.Round(value)));
        var message = new Wire.Writer().Number(1, Micro(capture))
            .Number(2, Micro(encode)).Number(3, Micro(send));
        if (contentChanges >= 0)
            message.Number(4, (ulong)contentChanges)
                .Number(5, budgetLimited ? 1U : 0U);
        peer!.Send(new Wire.Writer().Message(19,
            new Wire.Writer().Message(1002, message)).ToArray());
    }
    public void SendDesktopAccess(int state)
    {
        if (state is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(state));
        if (Active) peer!.Send(new Wire.Writer().Message(19,
            new Wire.Writer().Number(1001, (uint)state)).ToArray());
    }
    /// <summary>
    /// Sends only when the effective focus changes and returns whether it sent. The initial null
    /// means the first call always sends.
    /// </summary>
    public bool SendTextFocus(bool focused)
    {
        lock (inputGate)
        {
            if (!Active || authorization is not { } access) return false;
            bool wanted = focused && access.CanInput && keyboardWanted;
            if (textFocus == wanted) return false;
            peer!.Send(new Wire.Writer().Message(19, new Wire.Writer()
                .Number(40, wanted ? 1U : 0U)).ToArray());
            textFocus = wanted;
            return true;
        }
    }
    public void SendCursorId(ulong id)
    {
        if (Active) peer!.Send(new Wire.Writer().Number(14, id).ToArray());
    }
    public void SendCursorShape(ulong id, int x, int y, int width, int height, byte[] colors)
    {
        // The hotspot must lie inside a shape of at most 256×256.
        if (width is < 1 or > 256 || height is < 1 or > 256 || x < 0 || y < 0
            || x >= width || y >= height || colors is not { Length: >= 1 and <= 4194304 })
            throw new ArgumentException("Cursor bounds");
        if (Active) peer!.Send(new Wire.Writer().Message(12, new Wire.Writer()
            .Number(1, id).Signed(2, x).Signed(3, y).Number(4, (uint)width)
            .Number(5, (uint)height).Bytes(6, colors)).ToArray());
    }
    public void SendCursorPosition(int x, int y)
    {
        if (Active) peer!.Send(new Wire.Writer().Message(13, new Wire.Writer()
            .Signed(1, x).Signed(2, y)).ToArray());
    }
    /// <summary>
    /// Reads the mouse coordinates and the key text only to force parse errors before handlers see
    /// the packet. Mouse flags are capped at 255 and key text at 16384 bytes.
    /// </summary>
    static void ValidateInput(Wire.Reader packet)
    {
        if (packet.Has(10)) { packet.Unique(10, 2); var m = packet.Child(10); if (m.Number(1) > 255) throw new InvalidDataException("Mouse flags"); m.Signed(2); m.Signed(3); }
        if (packet.Has(15))
        { packet.Unique(15, 2); var key = packet.Child(15);
            if (key.Bytes(6).Length > 16384) throw new InvalidDataException("Keyboard text limit");
            if (key.Has(6)) key.Text(6); }
    }
    /// <summary>
    /// Message 6 inside message 19 carries the kind in field 1 and 1 or 0 in field 2.
    /// </summary>
    void Permission(int kind, bool enabled)
        => peer!.Send(new Wire.Writer().Message(19, new Wire.Writer().Message(6,
            new Wire.Writer().Number(1, (uint)kind).Number(2, enabled ? 1U : 0U))).ToArray());
    public void SendH264(byte[] annexB, ulong pts, bool keyFrame)
        => SendVideo(VideoKind.H264, annexB, pts, keyFrame);
    public byte[]? Capture(Func<byte[]?> capture)
    {
        lock (inputGate) return FileTransfer || !Active || authorization is not { CanCapture: true }
                ? throw new InvalidOperationException("Screen not authorized") : capture();
    }
    /// <summary>
    /// Calls the capture callback under the lock with the requested monitor, so the desktop and
    /// selection cannot change mid-frame.
    /// </summary>
    public void CaptureFrame(Action<int> capture)
    {
        lock (inputGate)
        {
            if (FileTransfer || !Active || authorization is not { CanCapture: true })
                throw new InvalidOperationException("Screen not authorized");
            capture(requestedMonitor);
        }
    }
    /// <summary>
    /// Keeps the current monitor index but requires the same monitor count. It clears annotations,
    /// bumps RefreshVersion and announces the new geometry of the current monitor.
    /// </summary>
    public void UpdateMonitorLayout(DesktopMonitor[] monitors)
    {
        lock (inputGate)
        {
            if (!Active || FileTransfer || authorization is not { CanCapture: true })
                throw new InvalidOperationException("Screen not authorized");
            if (monitors is null || monitors.Length != desktop.Monitors.Length)
                throw new InvalidDataException("Display count changed; reconnect required");
            ClearAnnotations();
            desktop = new DesktopInfo(desktop.User, desktop.Host, desktop.Platform, monitors, desktop.Current);
            var monitor = monitors[desktop.Current];
            Interlocked.Increment(ref refreshVersion);
            peer!.Send(new Wire.Writer().Message(19, new Wire.Writer().Message(5,
                new Wire.Writer().Number(1, (uint)desktop.Current)
                    .Signed(2, monitor.X).Signed(3, monitor.Y)
                    .Number(4, (uint)monitor.Width).Number(5, (uint)monitor.Height)
                    .Number(6, monitor.CursorEmbedded ? 1U : 0U))).ToArray());
        }
    }
    /// <summary>
    /// The index must equal the viewer's last request. Choosing the monitor that is already current
    /// changes nothing.
    /// </summary>
    public void ConfirmMonitor(int index)
    {
        lock (inputGate)
        {
            if (!Active || FileTransfer || authorization is not { CanCapture: true })
                throw new InvalidOperationException("Screen not authorized");
            if (index < 0 || index >= desktop.Monitors.Length || index != requestedMonitor)
                throw new InvalidDataException("Monitor selection bounds");
            if (index == desktop.Current) return;
            ClearAnnotations();
            desktop = new DesktopInfo(desktop.User, desktop.Host, desktop.Platform, desktop.Monitors, index);
            var monitor = desktop.Monitors[index];
            peer!.Send(new Wire.Writer().Message(19, new Wire.Writer().Message(5,
                new Wire.Writer().Number(1, (uint)index)
                    .Signed(2, monitor.X).Signed(3, monitor.Y)
                    .Number(4, (uint)monitor.Width).Number(5, (uint)monitor.Height)
                    .Number(6, monitor.CursorEmbedded ? 1U : 0U))).ToArray());
        }
    }
    public void SendVideo(VideoKind kind, byte[] data, ulong pts, bool keyFrame)
    {
        var access = authorization;
        if (!Active || access is not { CanCapture: true }) throw new InvalidOperationException("Screen not authorized");
        if (kind != SelectedCodec) throw new InvalidOperationException("Video codec was not negotiated");
        if (data is not { Length: >= 1 and <= 4194304 }) throw new InvalidDataException("Video frame bounds");
        if (kind == VideoKind.H264)
        {
            // H.264 frames must begin with an Annex B start code, either 00 00 01 or 00 00 00 01.
            if (data.Length < 5 || data[0] != 0 || data[1] != 0 ||
                (data[2] != 1 && (data[2] != 0 || data[3] != 1)))
                throw new InvalidDataException("H264 frame bounds");
        }
        // Each frame is tagged with the current monitor index in field 14.
        peer!.Send(new Wire.Writer().Message(6,
            new Wire.Writer().Number(14, (uint)desktop.Current).Message((int)kind,
            new Wire.Writer().Message(1, new Wire.Writer().Bytes(1, data)
            .Number(2, keyFrame ? 1U : 0U).Number(3, pts))))
            .ToArray());
    }
    /// <summary>
    /// Clears annotations before taking the lock. Focus and ControlRevoked are handled under it,
    /// and permission 0 is withdrawn after it.
    /// </summary>
    public void RevokeControl()
    {
        ClearAnnotations();
        lock (inputGate)
        {
            authorization?.RevokeControl();
            if (Active) SendTextFocus(false);
            ControlRevoked?.Invoke();
        }
        if (Active) Permission(0, false);
    }
    /// <summary>
    /// Wipes the imported verifier and passwords, cancels any consent prompt, and releases
    /// authorization. It then raises ControlRevoked, ignoring handler exceptions.
    /// </summary>
    protected override void Revoke()
    {
        ClearAnnotations();
        Crypto.Clear(legacyVerifier!);
        Crypto.Clear(legacySalt!);
        consentCancellation.Cancel();
        lock (inputGate)
        {
            authorization?.Dispose();
            Array.Clear(password); Array.Clear(permanent);
            if (ControlRevoked is { } revoked) try { revoked(); } catch { }
        }
    }
}
