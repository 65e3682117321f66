/*
 * Runs the Linux end of a remote-desktop connection in one of two modes. When attachment is
 * requested and an installed host service is configured, nearly every operation is forwarded to
 * that service through HostBridgeClient, and local fields are refreshed from the service's
 * snapshots. Otherwise this object registers with the server itself, accepts relay invitations as
 * HostDesktopSession instances, captures screen and audio for them, and tracks outgoing
 * ViewerDesktopSession connections. Access settings, the temporary password and the session list
 * sit behind one lock, and each access change bumps a revision so an invitation prepared under the
 * old rules is dropped. Start must follow construction; Dispose stops registration, the ID-plan
 * worker and all sessions.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using System.Net.Sockets;

namespace SoldeLin.Linux;

/// <summary>
/// Owns the identity, registration and sessions of one profile, so it must be disposed to stop its
/// background threads and release the identity.
/// </summary>
public sealed class Runtime : IDisposable
{
    /// <summary>
    /// Video formats shared by every host and viewer session created here: VP8 and VP9 are listed,
    /// and VP8 is passed again as the separate second argument.
    /// </summary>
    public static readonly VideoCapabilities Capabilities = new([VideoKind.Vp8, VideoKind.Vp9], VideoKind.Vp8);
    /// <summary>
    /// Guards access, accessRevision, Identity swaps, registration, closed, changingIdentity,
    /// sessions, outgoing, hostedUsage, securityLeases and the lazily created authenticator store.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Non-null only when the constructor attached to the installed service; methods test it first
    /// and, in that mode, forward to the service instead of touching local state.
    /// </summary>
    private HostBridgeClient? hosted;
    /// <summary>
    /// Mirror of the service snapshot's "permanent" flag; HasPermanentPassword reads it only in
    /// hosted mode.
    /// </summary>
    private bool hostedPermanent;
    public readonly ConnectionConfig Config;
    public readonly LinuxAccount Account;
    private readonly string profile;
    /// <summary>
    /// Never mutated in place: writers save a modified copy and then swap the reference under the
    /// lock, so a failed Save leaves the previous settings in force.
    /// </summary>
    private AccessSettings access;
    /// <summary>
    /// Bumped by every password, policy or authenticator change; Invite records it before building
    /// a session and discards the session if the value moved before the session is added.
    /// </summary>
    private int accessRevision;
    private HostRegistration? registration;
    private bool closed;
    /// <summary>
    /// Local approval prompt; ApproveWithCancellation is preferred when both are set, and Consent
    /// refuses with "Local approval is unavailable" when neither is.
    /// </summary>
    public Func<string, bool, Task<AccessDecision>>? Approve;
    public Func<string, bool, CancellationToken, Task<AccessDecision>>? ApproveWithCancellation;
    public Func<Task<bool>>? PrepareDesktop;
    public Action<string>? Status;
    public Action<string>? Incoming;
    public Action<IIncomingPeer, string>? Chat;
    internal Action<string>? Diagnostic;
    public Action<ClipboardPacket>? Clipboard;
    internal Func<bool>? OwnerUiAvailable;
    internal Func<bool>? FileClipboardUiAvailable;
    internal Action<IIncomingPeer>? PeerOpened;
    /// <summary>
    /// Volatile because the capture, identity-plan and registration threads read it without taking
    /// the lock.
    /// </summary>
    private volatile bool registrationHealthy;
    public Action<string>? IdChanged;
    private bool hostedAuthenticator;
    private AuthenticatorStore? remoteAuthenticator;
    private Thread? identityWorker;
    /// <summary>
    /// True while RefreshIdentityPlan is replacing the ID; Invite ignores invitations and further
    /// plan refreshes return false during that time.
    /// </summary>
    private bool changingIdentity;
    private SessionReports? reports;
    /// <summary>
    /// Pending network-trust request text copied from the service's "networkPending" field; empty
    /// until a snapshot arrives.
    /// </summary>
    private string servicePendingTrust = "";
    private readonly List<HostDesktopSession> sessions = [];
    private readonly SignedServerClock serverClock = new();
    private readonly CancellationTokenSource identityStop = new();
    /// <summary>
    /// A fresh 32-hex-digit value per instance, signed into the device plan proof while
    /// registration is healthy.
    /// </summary>
    private readonly string presenceSession = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Started stops a second report from opening for the same token; Entry is the report closed
    /// when the token is closed or expired.
    /// </summary>
    private sealed class HostedUsage { public bool Started; public SessionReports.Entry? Entry; }
    /// <summary>
    /// Keyed by 32-character usage tokens coming from outside the service; PendingHostedUsage caps
    /// it at 32 entries.
    /// </summary>
    private readonly Dictionary<string, HostedUsage> hostedUsage = [];
    private readonly HashSet<ViewerDesktopSession> outgoing = [];
    /// <summary>
    /// Lease id mapped to its Environment.TickCount64 deadline, 15 000 ms after the most recent
    /// renewal.
    /// </summary>
    private readonly Dictionary<string, long> securityLeases = [];
    internal ClipboardFilesManager? ClipboardUi;

    /// <summary>
    /// In hosted mode the identity must already exist on disk and no temporary password is
    /// generated, so Password stays unset until ApplyServiceSnapshot runs; otherwise the identity
    /// is loaded or created and a 6-character temporary password is generated. If anything after
    /// identity loading throws, the identity is disposed before the exception is rethrown.
    /// </summary>
    internal Runtime(string profile, ConnectionConfig config, bool attachInstalledHost = false)
    {
        this.profile = profile;
        Config = config ?? throw new ArgumentNullException(nameof(config));
        access = AccessSettings.Load(profile);
        // Hosted mode needs both the caller's request and a configured bridge; either missing
        // gives standalone mode.
        var hosting = attachInstalledHost && HostBridgeClient.Configured;
        try
        {
            Identity = hosting ? DeviceIdentity.LoadExisting(profile) : DeviceIdentity.LoadOrCreate(profile, Config.ServerIssuedIds);
            Account = new LinuxAccount(profile, Config.Account);
            if (hosting) hosted = new HostBridgeClient(this, profile); else Password = TemporaryPassword(6);
        }
        catch { Identity?.Dispose(); throw; }
    }

    /// <summary>
    /// Loads the connection configuration and hands it to the internal constructor.
    /// </summary>
    public Runtime(string profile, bool attachInstalledHost = false) : this(profile, ConnectionConfig.Load(), attachInstalledHost) { }

    /// <summary>
    /// Copies the service's published state into this object. Id, password, health, permanent flag
    /// and policy are updated together under the lock; events are raised after leaving it so
    /// handlers can call back into this object without deadlock.
    /// </summary>
    internal void ApplyServiceSnapshot(JsonElement value)
    {
        var id = HostIpc.Text(value, "id", 16);
        bool changed;
        lock (gate)
        {
            // When the service reports a new ID, the identity is reloaded from the profile; if the
            // file still holds a different ID the service is mid-change, so the reload is
            // discarded and the caller is told to retry.
            changed = Identity.Id != id;
            if (changed)
            {
                var loaded = DeviceIdentity.LoadExisting(profile);
                if (loaded.Id != id)
                {
                    loaded.Dispose();
                    throw new IOException("Служба обновляет ID. Повторите попытку.");
                }
                var previous = Identity;
                // The new identity is installed before the previous one is disposed, so Identity
                // never refers to an already disposed object.
                Identity = loaded;
                previous.Dispose();
            }
            Password = HostIpc.Text(value, "password", 128);
            RegistrationHealthy = HostIpc.Flag(value, "healthy");
            hostedPermanent = HostIpc.Flag(value, "permanent");
            // The policy is replaced wholesale; a JSON null is rejected instead of leaving access
            // null.
            access = JsonSerializer.Deserialize<AccessSettings>(value.GetProperty("policy")) ?? throw new InvalidDataException("Service policy");
        }
        if (changed) IdChanged?.Invoke(id);
        Status?.Invoke(HostIpc.Text(value, "status", 512));
        Incoming?.Invoke(HostIpc.Text(value, "incoming", 512));
        hostedAuthenticator = HostIpc.Flag(value, "authenticator");
        servicePendingTrust = HostIpc.Text(value, "networkPending", 16384);
    }

    /// <summary>
    /// Called when the service cannot be reached: marks registration unhealthy and shows a waiting
    /// status without touching other state.
    /// </summary>
    internal void ServiceUnavailable()
    {
        RegistrationHealthy = false;
        Status?.Invoke("Служба запускается. Подождите немного.");
    }

    internal string PendingNetworkTrust => servicePendingTrust;

    /// <summary>
    /// In hosted mode the service reloads its preferences and the snapshot is refreshed; standalone
    /// mode reloads them from the profile.
    /// </summary>
    internal void ReloadNetworkPreferences()
    {
        if (hosted is not null)
        {
            hosted.Call("network-reload", null);
            hosted.Refresh();
            return;
        }
        NetworkPreferences.Load(profile);
    }

    /// <summary>
    /// A request equal to SchoolNetworkTrust.Pending is approved locally and, in hosted mode, the
    /// service is told to reload. Any other request can only be approved by the service; in
    /// standalone mode it is treated as stale and throws.
    /// </summary>
    internal void ApproveNetworkTrust(string request)
    {
        if (request == SchoolNetworkTrust.Pending)
        {
            SchoolNetworkTrust.Approve(request);
            if (hosted is not null) hosted.Call("network-reload", null);
            return;
        }
        if (hosted is not null)
        {
            hosted.Call("network-approve", new { request });
            NetworkPreferences.Load(profile);
            return;
        }
        throw new IOException("Запрос сети уже изменился. Повторите подключение.");
    }

    internal string ProfilePath => profile;
    public DeviceIdentity Identity { get; private set; }
    public string Password { get; private set; }

    /// <summary>
    /// Draws each character independently and uniformly with RandomNumberGenerator from a
    /// 31-character alphabet without i, l, o, 0 or 1; six characters give 31^6 = 887 503 681
    /// combinations. The working buffer is cleared in finally, though the returned string remains.
    /// </summary>
    private static string TemporaryPassword(int length)
    {
        if (length is not (6 or 8 or 10)) throw new ArgumentException("Выберите 6, 8 или 10 символов.");
        const string alphabet = "abcdefghjkmnpqrstuvwxyz23456789";
        var chars = new char[length];
        try
        {
            for (var i = 0; i < chars.Length; i++)
                chars[i] = alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)];
            return new string(chars);
        }
        finally { Array.Clear(chars); }
    }

    /// <summary>
    /// Length 0 keeps the current length. Standalone mode refuses (returns false) while any session
    /// is active, because active peers authenticated with the old password; otherwise the revision
    /// is bumped. In hosted mode the result is true unless the service reports changed: false.
    /// </summary>
    public bool RegeneratePassword(int length = 0)
    {
        if (length is not (0 or 6 or 8 or 10)) throw new ArgumentException("Выберите 6, 8 или 10 символов.");
        if (hosted is not null)
        {
            var result = hosted.Call("regenerate", new { length });
            hosted.Refresh();
            return !result.TryGetProperty("changed", out var changed) || changed.GetBoolean();
        }
        lock (gate)
        {
            // Example: a viewer connected with the 8-character password makes this return false;
            // once it ends, RegeneratePassword(0) produces a new 8-character password.
            if (sessions.Exists(peer => peer.Active)) return false;
            Password = TemporaryPassword(length == 0 ? Password.Length : length);
            accessRevision++;
            return true;
        }
    }

    /// <summary>
    /// Sessions are snapshotted under the lock and revoked outside it so RevokeControl callbacks
    /// cannot deadlock on the gate.
    /// </summary>
    public void RevokeControl()
    {
        if (hosted is not null) { hosted.Call("revoke-control", null); return; }
        HostDesktopSession[] snapshot;
        lock (gate) snapshot = [.. sessions];
        foreach (var peer in snapshot) if (peer.Active) peer.RevokeControl();
    }

    public bool HasPermanentPassword
    {
        // Standalone mode treats any non-empty stored password as permanent; hosted mode trusts
        // the service flag.
        get { lock (gate) return hosted is not null ? hostedPermanent : access.Password.Length > 0; }
    }

    public bool WithoutConfirmation
    {
        get { lock (gate) return access.WithoutConfirmation; }
    }

    /// <summary>
    /// Sets the permanent password and the automatic-acceptance flag together, then disconnects
    /// every incoming session so peers must authenticate again under the new rules.
    /// </summary>
    public void SetAccess(string value, bool automatic)
    {
        if (hosted is not null)
        {
            hosted.Call("password", new { password = value, automatic });
            hosted.Refresh();
            return;
        }
        lock (gate)
        {
            var copy = access.Copy();
            copy.Password = value;
            copy.WithoutConfirmation = automatic;
            copy.Save(profile);
            access = copy;
            accessRevision++;
        }
        DisconnectAll();
    }

    /// <summary>
    /// Like SetAccess but keeps the current WithoutConfirmation setting; it also disconnects every
    /// incoming session.
    /// </summary>
    public void SetPermanentPassword(string value)
    {
        if (hosted is not null)
        {
            hosted.Call("password-only", new { password = value });
            hosted.Refresh();
            return;
        }
        lock (gate)
        {
            var copy = access.Copy();
            copy.Password = value;
            copy.Save(profile);
            access = copy;
            accessRevision++;
        }
        DisconnectAll();
    }

    /// <summary>
    /// Returns a copy with the password blanked, so callers can read or edit the policy without
    /// ever seeing the secret.
    /// </summary>
    public AccessSettings AccessPolicy
    {
        get
        {
            lock (gate)
            {
                var copy = access.Copy();
                copy.Password = "";
                return copy;
            }
        }
    }

    /// <summary>
    /// Parsed as (not service mode and no console capture) or scene generation 0: in service mode
    /// with console capture installed it is true only while CurrentScene reports generation 0.
    /// </summary>
    internal bool OwnerDesktopAvailable => !Program.HostServiceMode && !ConsoleCapture.Installed || ConsoleCapture.CurrentScene().Generation == 0;

    /// <summary>
    /// The caller's Password field is ignored in standalone mode because the stored password is
    /// copied in, so a policy from AccessPolicy (password blank) can be saved back safely; hosted
    /// mode sends the whole value to the service. Every accepted change disconnects all sessions.
    /// </summary>
    public void SetPolicy(AccessSettings value)
    {
        // An empty FileRoot is allowed and selects the default Downloads/SoldeLin folder. Any other
        // value must be a fully qualified path of at most 4096 characters.
        if (value?.FileRoot is null || value.FileRoot.Length > 4096 || value.FileRoot.Length > 0 && !Path.IsPathFullyQualified(value.FileRoot))
            throw new ArgumentException("Выберите папку для передачи файлов.");
        // Runs after the FileRoot check, so both path rules and the policy's own rules must pass
        // before anything is saved or forwarded.
        value.ValidatePolicy();
        if (hosted is not null)
        {
            hosted.Call("policy", value);
            hosted.Refresh();
            return;
        }
        lock (gate)
        {
            var copy = value.Copy();
            copy.Password = access.Password;
            copy.Save(profile);
            access = copy;
            accessRevision++;
        }
        DisconnectAll();
    }

    /// <summary>
    /// Each read re-checks the root with Profile.RejectLink and creates it if missing, so it can
    /// throw IO exceptions; an empty FileRoot maps to a SoldeLin folder under the user's Downloads
    /// directory.
    /// </summary>
    public string FilesRoot
    {
        get
        {
            var policy = AccessPolicy;
            var root = policy.FileRoot.Length > 0 ? policy.FileRoot
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SoldeLin");
            Profile.RejectLink(root);
            Directory.CreateDirectory(root);
            return root;
        }
    }

    /// <summary>
    /// Standalone mode freezes the flag in a closure read by the session's clipboard-file checks;
    /// hosted mode tells the service instead.
    /// </summary>
    internal void SetFileClipboardUi(bool ready)
    {
        if (hosted is not null) { hosted.Call("ui-capabilities", new { clipboardFiles = ready }); return; }
        FileClipboardUiAvailable = () => ready;
    }

    public bool RegistrationHealthy
    {
        get => registrationHealthy;
        private set => registrationHealthy = value;
    }

    /// <summary>
    /// Hosted mode returns whatever proof the service produces. Standalone mode needs a healthy
    /// registration, an assigned ID and a nonce of exactly 64 lowercase hex digits, then signs
    /// "soldelin-account-v1:" plus the nonce with the device key.
    /// </summary>
    public Dictionary<string, object?> LegacyAccountDeviceProof(string nonce)
    {
        if (hosted is not null)
            return AccountJson.Decode(System.Text.Encoding.UTF8.GetBytes(hosted.Call("proof", new { nonce }).GetRawText()));
        if (!RegistrationHealthy || Identity.Id.Length == 0) throw new AccountException(409, "Дождитесь готовности подключения.", null);
        if (!System.Text.RegularExpressions.Regex.IsMatch(nonce ?? "", "^[a-f0-9]{64}$")) throw new System.Security.Cryptography.CryptographicException("Account challenge");
        return new()
        {
            ["id"] = Identity.Id,
            ["uuid"] = Convert.ToHexString(Identity.Uuid).ToLowerInvariant(),
            ["key"] = Convert.ToHexString(Identity.PublicKey).ToLowerInvariant(),
            ["nonce"] = nonce,
            ["signature"] = Convert.ToBase64String(Identity.SignProof("soldelin-account-v1:" + nonce)),
            ["name"] = Environment.MachineName,
            ["platform"] = "linux"
        };
    }

    /// <summary>
    /// Refuses until a valid ID is assigned; the preferred relay is reloaded from UI preferences on
    /// each call, and TrackViewer attaches usage reporting before the session is returned.
    /// </summary>
    public ViewerDesktopSession Viewer(string target, Func<string, Task<char[]>> password, bool fileTransfer = false, bool viewOnly = false)
    {
        if (!IdentityMessage.ValidId(Identity.Id)) throw new InvalidOperationException("Дождитесь выдачи ID.");
        return TrackViewer(new ViewerDesktopSession(target, Config.Routes, Config.Root, password, viewOnly, Capabilities,
            UiPreferences.Load(profile).PreferredRelay, Config.Fallback, Config.SourceIndex, fileTransfer, null, Identity.Id), target);
    }

    /// <summary>
    /// Standalone order matters: reports exist before registration can deliver invitations whose
    /// sessions report usage, and the identity monitor starts last.
    /// </summary>
    public void Start()
    {
        if (hosted is not null) { hosted.Start(); return; }
        StartUsageReporting();
        StartRegistration();
        StartIdentityMonitor();
    }
    /// <summary>
    /// Built outside the lock and dropped if Dispose ran meanwhile. State callbacks from a
    /// registration that RefreshIdentityPlan has already replaced are ignored through the
    /// ReferenceEquals check, so an old registration stopping cannot mark the new one unhealthy.
    /// </summary>
    private void StartRegistration()
    {
        var next = new HostRegistration(Identity, Config.Routes, Config.Root, 10000, null);
        lock (gate) { if (closed) { next.Dispose(); return; } registration = next; }
        next.IdentityIssued += id => IdChanged?.Invoke(id);
        next.StateChanged += state =>
        {
            lock (gate)
            {
                if (!ReferenceEquals(registration, next)) return;
                RegistrationHealthy = state == RegistrationState.Ready;
            }
            // On Wayland without console capture, Ready is shown as a request to grant screen
            // access until the portal is ready; non-terminal states show whether the ID is still
            // missing.
            Status?.Invoke(state switch
            {
                RegistrationState.Stopped => "Отключён",
                RegistrationState.Rejected => "Регистрация отклонена",
                RegistrationState.Ready => NativeDesktop.Wayland && !ConsoleCapture.Installed && !PortalAccess.Ready ? "Разрешите доступ к экрану для входящих подключений" : "Готов",
                _ => Identity.Id.Length == 0 ? "Ожидаем выдачи ID…" : "Восстанавливаем соединение с сервером…"
            });
        };
        next.Invitation += Invite;
        next.Start();
    }

    /// <summary>
    /// Viewing is always granted; control, audio, clipboard and recording follow the policy, and
    /// files are never granted here.
    /// </summary>
    private static AccessDecision AllowedScreen(AccessSettings policy) => new(true, policy.AllowControl,
        policy.AllowAudio, policy.AllowClipboard, policy.AllowRecording, false, null, false);

    /// <summary>
    /// Checks run in order: security pause, file permission, password-mode shortcuts, then the
    /// local prompt. The prompt's answer is intersected with the policy, so a dialog can never
    /// grant more than the owner allowed; a refusal or null answer denies everything.
    /// </summary>
    private async Task<AccessDecision> Consent(string label, bool files, CancellationToken cancellation = default)
    {
        if (SecurityPaused) return new AccessDecision(false, false, false, false, false, false, null, false, "Host temporarily unavailable");
        var policy = AccessPolicy;
        if (files && !policy.AllowFiles) return new AccessDecision(false, false, false, false, false, false, null, false, "No permission of file transfer");
        if (policy.ApprovalMode == "password")
        {
            if (!files) return AllowedScreen(policy);
            // In password mode file sessions without ConfirmFiles are granted at once, rooted at
            // FilesRoot and writable only when AllowFileWrite is set.
            if (!policy.ConfirmFiles) return new AccessDecision(false, false, false, false, false, true, FilesRoot, policy.AllowFileWrite);
        }
        if (Approve is null && ApproveWithCancellation is null) return new AccessDecision(false, false, false, false, false, false, null, false, "Local approval is unavailable");
        var decision = ApproveWithCancellation is not null ? await ApproveWithCancellation(label, files, cancellation) : await Approve!(label, files);
        if (decision is null) return new AccessDecision(false, false, false, false, false, false, null, false);
        if (decision.Refusal is not null) return decision;
        return new AccessDecision(decision.View,
            decision.Control && policy.AllowControl,
            decision.Audio && policy.AllowAudio,
            decision.Clipboard && policy.AllowClipboard,
            decision.Recording && policy.AllowRecording,
            decision.Files && policy.AllowFiles,
            decision.FileRoot,
            decision.WriteFiles && policy.AllowFileWrite);
    }

    private void Invite(RelayInvitation invitation)
    {
        // At most four incoming sessions at a time; invitations arriving while closed or during an
        // ID change are ignored.
        lock (gate) if (closed || changingIdentity || sessions.Count >= 4) return;
        NativeDesktop? screen = null;
        HostDesktopSession? host = null;
        try
        {
            // The initial description lists one 1280×720 monitor at the origin; PrepareDesktop
            // later replaces it with the monitors reported by NativeDesktop.
            var desktop = new DesktopInfo(Environment.UserName, Environment.MachineName, "Linux",
                [new DesktopMonitor(0, 0, 1280, 720, true)], 0);
            char[] password, temporary;
            int revision;
            string kind;
            lock (gate)
            {
                kind = access.ApprovalMode;
                // Approval mode accepts no password. PasswordKinds "temporary" leaves the
                // permanent password empty and "permanent" leaves the temporary one empty; any
                // other value keeps both.
                password = kind == "approval" || access.PasswordKinds == "temporary" ? [] : access.Password.ToCharArray();
                temporary = kind == "approval" || access.PasswordKinds == "permanent" ? [] : Password.ToCharArray();
                // Read together with the passwords so the recheck before sessions.Add can detect a
                // change made while this session was being built.
                revision = accessRevision;
            }

            // Decision for password-authenticated peers. Without the owner desktop, only viewing
            // is possible and only when scene generation is below 3, the login screen is allowed
            // and the permanent password was used. With it, files follow the policy and
            // ConfirmFiles asks the owner, blocking this call until the prompt answers.
            AccessDecision PasswordAccess(bool files)
            {
                if (SecurityPaused) return new AccessDecision(false, false, false, false, false, false, null, false, "Host temporarily unavailable");
                var policy = AccessPolicy;
                if (!OwnerDesktopAvailable)
                {
                    if (ConsoleCapture.CurrentScene().Generation >= 3)
                        return new AccessDecision(false, false, false, false, false, false, null, false, "Host temporarily unavailable");
                    if (files || !policy.AllowLoginScreen || !host!.PermanentAuthenticated)
                        return new AccessDecision(false, false, false, false, false, false, null, false, files ? "No permission of file transfer" : "Host temporarily unavailable");
                    return AllowedScreen(policy);
                }
                if (!files) return AllowedScreen(policy);
                if (!policy.AllowFiles) return new AccessDecision(false, false, false, false, false, false, null, false, "No permission of file transfer");
                if (!policy.ConfirmFiles) return new AccessDecision(false, false, false, false, false, true, FilesRoot, policy.AllowFileWrite);
                return Consent(host!.UsagePeer, true, host.ConsentCancellation).GetAwaiter().GetResult();
            }

            // Screen decision for peers that need the owner's consent. Without the owner desktop
            // it falls back to permanent-password rules; otherwise a Wayland host without console
            // capture must also get the portal prepared, and control is further limited by
            // NativeDesktop.CanControl.
            async Task<AccessDecision> ScreenAccess(string label)
            {
                if (SecurityPaused) return new AccessDecision(false, false, false, false, false, false, null, false, "Host temporarily unavailable");
                if (!OwnerDesktopAvailable)
                    return host!.PermanentAuthenticated ? PasswordAccess(false)
                        : new AccessDecision(false, false, false, false, false, false, null, false, "Local approval is unavailable");
                var decision = await Consent(label, false, host?.ConsentCancellation ?? CancellationToken.None);
                if (!decision.View) return decision;
                if (NativeDesktop.Wayland && !ConsoleCapture.Installed && !PortalAccess.Ready && (PrepareDesktop is null || !await PrepareDesktop()))
                    return new AccessDecision(false, false, false, false, false, false, null, false);
                return new AccessDecision(true, decision.Control && NativeDesktop.CanControl, decision.Audio, decision.Clipboard,
                    decision.Recording, false, null, false);
            }

            try
            {
                // The file-consent callback reads host lazily, so it uses CancellationToken.None
                // if invoked before construction returns. Both password buffers are cleared in
                // finally whether or not construction succeeds.
                host = new HostDesktopSession(Identity, Config.Routes, Config.Root, invitation, desktop, temporary,
                    ScreenAccess, Capabilities, password,
                    label => OwnerDesktopAvailable ? Consent(label, true, host?.ConsentCancellation ?? CancellationToken.None) : Task.FromResult(new AccessDecision(false, false, false, false, false, false, null, false, "No permission of file transfer")),
                    kind == "approval", kind == "both",
                    PasswordAccess, null, null);
            }
            finally { Array.Clear(password); Array.Clear(temporary); }
            // Reports owner presence immediately; Capture keeps it current on every frame
            // afterwards.
            host.SetDesktopOwnerPresent(OwnerDesktopAvailable);
            // Creates the real capture object only when the session asks for it, and refuses while
            // a security lease is held. The two callbacks are re-evaluated by NativeDesktop on
            // each use, so later policy changes or a revoked control take effect without
            // rebuilding it.
            host.PrepareDesktop = () =>
            {
                if (SecurityPaused)
                    throw new UnauthorizedAccessException("Владелец изменяет настройки безопасности.");
                screen = new(() => AccessPolicy.AllowLoginScreen && host.PermanentAuthenticated,
                    () => host.CanApplyInput && !SecurityPaused);
                host.SetDesktopOwnerPresent(screen.OwnerDesktopPresent);
                return new(Environment.UserName, Environment.MachineName, "Linux", screen.Monitors, 0);
            };
            // Authenticator verification is attached only when the store is enabled at invitation
            // time.
            var authenticator = RemoteAuthenticator();
            if (authenticator.Enabled) host.VerifyAuthenticator = authenticator.Verify;
            host.CanOfferFileTransfer = () => AccessPolicy.AllowFiles && OwnerDesktopAvailable;
            host.CanReceiveClipboardFiles = () => AccessPolicy.AllowFileWrite && FileClipboardUiAvailable?.Invoke() == true && OwnerDesktopAvailable && !SecurityPaused;
            host.FileClipboardAvailable = () => FileClipboardUiAvailable?.Invoke() == true && OwnerDesktopAvailable && !SecurityPaused;
            host.AnnotationsEnabled = true;
            host.AnnotationDesktopAvailable = () => OwnerDesktopAvailable && !SecurityPaused && (OwnerUiAvailable is null ? !Program.HostServiceMode : OwnerUiAvailable());
            // Restart needs console capture, the policy flag and either the owner desktop or
            // login-screen access through the permanent password.
            host.CanRestart = () => !SecurityPaused && ConsoleCapture.Installed && AccessPolicy.AllowRestart
                && (OwnerDesktopAvailable || AccessPolicy.AllowLoginScreen && host.PermanentAuthenticated);
            host.RestartRequested = () =>
            {
                // Rechecked at request time because input permission or policy may have changed
                // since CanRestart was offered.
                if (!host.CanApplyInput || !host.CanRestart()) throw new UnauthorizedAccessException("Перезапуск запрещён владельцем.");
                ConsoleCapture.Restart(AccessPolicy.AllowLoginScreen && host.PermanentAuthenticated);
            };
            TrackIncoming(host, invitation);
            // Throttles text-input failure notices: a failure at 10 000 ms sets the next allowed
            // notice to 15 000 ms, so failures in between stay silent.
            long nextTextNotice = 0;
            host.Input += packet =>
            {
                if (host.CanApplyInput && !SecurityPaused)
                {
                    try { screen?.Input(packet); }
                    catch (TextInputUnavailableException failure)
                    {
                        var now = Environment.TickCount64;
                        if (now >= nextTextNotice)
                        {
                            nextTextNotice = now + 5000;
                            host.ActionNotice(failure.Message);
                        }
                    }
                }
            };
            // Releases any keys or buttons held by the remote side when control is withdrawn.
            host.ControlRevoked += () => screen?.ReleaseInput();
            host.Clipboard += value => { if (OwnerDesktopAvailable) Clipboard?.Invoke(value); };
            host.Chat += text => Chat?.Invoke(host, text);
            FileTransferServer? files = null;
            Thread? captureThread = null;
            // File-transfer sessions get a FileTransferServer and no capture; screen sessions
            // start one capture thread and one audio thread, both ending when the session stops
            // being active.
            host.Connected += () =>
            {
                PeerOpened?.Invoke(host);
                UpdateIncoming();
                if (host.FileTransfer)
                {
                    files = new(host.FileRoot!, host.WriteFiles, file =>
                    {
                        if (!OwnerDesktopAvailable || SecurityPaused) throw new UnauthorizedAccessException("Передача файлов доступна после входа владельца в систему.");
                        host.SendFile(file);
                    });
                }
                else
                {
                    captureThread = new(() => Capture(host, screen!)) { IsBackground = true, Name = "Screen capture" };
                    captureThread.Start();
                    new Thread(() => CaptureSound(host)) { IsBackground = true, Name = "SoldeLin host audio" }.Start();
                }
            };
            host.FileMessage += packet =>
            {
                // A file packet arriving while the owner desktop is absent or security is paused
                // ends the whole session instead of being dropped.
                if (!OwnerDesktopAvailable || SecurityPaused) { host.Dispose(); return; }
                files?.Receive(packet);
            };
            // The screen is disposed here only when no capture thread was started, because Capture
            // disposes it in its own finally; removal from sessions lets the cap and
            // UpdateIncoming see the slot free.
            host.Ended += reason =>
            {
                if (host.LockAfterDisconnect && OwnerDesktopAvailable && !SecurityPaused) _ = Task.Run(SessionLock.TryLock);
                files?.Dispose();
                if (captureThread is null) screen?.Dispose();
                lock (gate) sessions.Remove(host);
                UpdateIncoming();
                if (RegistrationHealthy) Status?.Invoke("Готов");
            };
            // Laboratory routes get the full exception text; others get the type, message and
            // negotiation stage. Normal end-of-stream, cancellation and disposal exceptions do not
            // reach the status line.
            host.Faulted += ex =>
            {
                Diagnostic?.Invoke(Config.Routes.Registration.Laboratory ? ex.ToString()
                    : ex.GetType().Name + ": " + ex.Message + " [" + host.NegotiationStage + "]");
                if (host.Active && ex is not EndOfStreamException and not OperationCanceledException and not ObjectDisposedException)
                    Status?.Invoke("Входящее подключение: " + ex.Message);
            };
            // Rechecked under the lock: if the runtime closed or any access setting changed since
            // the passwords were read, the session is discarded before it starts.
            lock (gate) { if (closed || revision != accessRevision) { host.Dispose(); screen?.Dispose(); return; } sessions.Add(host); }
            host.Start();
        }
        catch (Exception ex) { host?.Dispose(); screen?.Dispose(); Status?.Invoke(ex.Message); }
    }

    /// <summary>
    /// Screen sharing wins over file transfer when both are active; an empty string clears the
    /// indicator.
    /// </summary>
    private void UpdateIncoming()
    {
        var sharing = false;
        var filesActive = false;
        lock (gate) foreach (var peer in sessions) if (peer.Active)
        {
            if (peer.FileTransfer) filesActive = true; else sharing = true;
        }
        Incoming?.Invoke(sharing ? "Ваш экран просматривают" : filesActive ? "Идёт передача файлов" : "");
    }

    /// <summary>
    /// Per-frame loop for one session. Each pass captures the selected monitor, updates
    /// owner-presence and desktop-access messages, rebuilds or retunes the encoder when parameters
    /// change, encodes only frames that changed or are due for a 2-second refresh, and sleeps to
    /// the requested rate. Any exception ends the session; the encoder and screen are always
    /// disposed.
    /// </summary>
    private void Capture(HostDesktopSession host, NativeDesktop screen)
    {
        VideoCodec? codec = null;
        try
        {
            var codecKind = (VideoKind)0;
            var frameRate = 0;
            var quality = 0;
            var bitrate = 0;
            var desktopRevision = -1;
            var width = 0;
            var height = 0;
            var selectedMonitor = -1;
            var desktopAccess = -1;
            var clock = Stopwatch.StartNew();
            // nextSource starts at -5000 so the first elapsed-time check passes; it is reset to
            // -5000 whenever the encoder is rebuilt.
            long frame = 0, nextSource = -5000, diagnostics = 0, changes = 0; byte[]? previous = null;
            var sendBudget = new VideoSendBudget();
            var staticRefresh = new StaticImageRefresh();
            var firstFrame = true;
            while (!closed && host.Active)
            {
                if (SecurityPaused) throw new UnauthorizedAccessException("Владелец изменяет настройки безопасности.");
                // Viewer-requested rate is held to 1–30 frames per second and quality to 10–90.
                var requestedRate = Math.Clamp(host.RequestedFps, 1, 30);
                var requestedQuality = Math.Clamp(host.RequestedQuality, 10, 90);
                var requestedBitrate = host.RequestedVideoBitrateKbps;
                var requestedCodec = host.RequestedCodec;
                var sourceWatch = Stopwatch.StartNew();
                byte[]? rgba = null;
                host.CaptureFrame(i =>
                {
                    if (screen.RefreshLayout()) host.UpdateMonitorLayout(screen.Monitors);
                    screen.Select(i);
                    rgba = screen.Capture(host.IncludeCursor);
                    host.ConfirmMonitor(i);
                });
                host.SetDesktopOwnerPresent(screen.OwnerDesktopPresent);
                // desktopAccess starts at -1, so the first frame always sends the access state;
                // later it is sent only when the value flips.
                var desktopBlocked = screen.OwnerDesktopPresent ? 0 : 1;
                if (desktopBlocked != desktopAccess)
                {
                    host.SendDesktopAccess(desktopBlocked);
                    desktopAccess = desktopBlocked;
                }
                var sourceMs = sourceWatch.Elapsed.TotalMilliseconds;
                var vpxMs = 0d;
                // Byte-for-byte comparison with the previous frame; an unchanged screen keeps
                // firstFrame false and only the 2-second refresh re-sends it.
                var changed = previous is null || !MemoryExtensions.SequenceEqual(rgba, previous);
                previous = rgba;
                if (changed) changes++;
                firstFrame |= changed;
                var refreshDue = staticRefresh.Observe(clock.ElapsedMilliseconds, changed);
                // Size, codec, rate, bitrate, the session's refresh version or a due static
                // refresh all require a new encoder, while a quality-only change is applied to the
                // existing one.
                if (codec is null || width != screen.Width || height != screen.Height || codecKind != requestedCodec
                    || frameRate != requestedRate || bitrate != requestedBitrate
                    || desktopRevision != host.RefreshVersion || refreshDue)
                {
                    codec?.Dispose();
                    codecKind = requestedCodec;
                    frameRate = requestedRate;
                    bitrate = requestedBitrate;
                    quality = requestedQuality;
                    desktopRevision = host.RefreshVersion;
                    width = screen.Width; height = screen.Height;
                    host.SetCaptureCodec(codecKind);
                    codec = new(true, width, height, frameRate, codecKind, quality, bitrate);
                    nextSource = -5000;
                }
                else if (quality != requestedQuality)
                {
                    codec.SetQuality(requestedQuality);
                    quality = requestedQuality;
                }
                // Example: last encode at 10 000 ms and no change since; at 11 500 ms nothing is
                // sent, at 12 000 ms the frame is encoded again.
                var sendSource = firstFrame || clock.ElapsedMilliseconds - nextSource >= 2000;
                // The send budget is consulted only for frames that would be sent; a refused frame
                // is reported as a skip in the timing message.
                var sendFrame = !sendSource || sendBudget.TryFrame(clock.ElapsedMilliseconds, bitrate);
                if (sendSource && sendFrame && !SecurityPaused)
                {
                    codec.Input(rgba!, clock.ElapsedMilliseconds);
                    // Drains every packet the encoder has ready, charging each packet's size to
                    // the budget.
                    while (codec.Output(out var timestamp, out var key) is { } video)
                    {
                        var encode = Stopwatch.StartNew();
                        host.SendVideo(codecKind, video, (ulong)timestamp, key);
                        vpxMs += encode.Elapsed.TotalMilliseconds;
                        sendBudget.Account(video.Length);
                    }
                    nextSource = clock.ElapsedMilliseconds;
                    firstFrame = false;
                }
                // Timing is sent at most once a second; the middle figure is the pass's time left
                // after capture and sending.
                if (clock.ElapsedMilliseconds >= diagnostics)
                {
                    host.SendVideoTiming(sourceMs, Math.Max(0, sourceWatch.Elapsed.TotalMilliseconds - sourceMs - vpxMs),
                        vpxMs, changes, sendSource && !sendFrame);
                    diagnostics = clock.ElapsedMilliseconds + 1000;
                }
                // The deadline advances by whole milliseconds: 30 fps gives 33 ms steps. Sleep is
                // capped at 1 s, and falling more than 1 s behind resets the schedule to now so
                // the loop does not burst to catch up.
                frame += 1000 / frameRate;
                var delay = (int)Math.Clamp(frame - clock.ElapsedMilliseconds, 0, 1000);
                if (delay > 0) Thread.Sleep(delay);
                if (clock.ElapsedMilliseconds - frame > 1000) frame = clock.ElapsedMilliseconds;
            }
        }
        catch (Exception ex)
        {
            if (!closed && host.Active) Status?.Invoke("Передача экрана: " + ex.Message);
            host.Dispose();
        }
        finally { codec?.Dispose(); screen.Dispose(); }
    }

    /// <summary>
    /// Opens the audio source only while audio is enabled and the owner desktop is present, closing
    /// it otherwise and polling every 100 ms; the format is resent each time the source is
    /// reopened. Only the listed exception types disable audio with a notice; others are not caught
    /// here.
    /// </summary>
    private void CaptureSound(HostDesktopSession host)
    {
        OutputAudioSource? source = null;
        try
        {
            while (!closed && host.Active)
            {
                if (!host.AudioEnabled || !OwnerDesktopAvailable)
                {
                    source?.Dispose(); source = null; Thread.Sleep(100); continue;
                }
                if (source is null)
                {
                    source = new();
                    host.SendAudioFormat();
                }
                var packet = host.CaptureAudio(source.Read);
                if (packet is not null && OwnerDesktopAvailable) host.SendAudio(packet);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or DllNotFoundException)
        {
            if (!closed && host.Active)
                try
                {
                    host.DisableAudio();
                    host.ActionNotice("Звук удалённого компьютера недоступен. Проверьте звуковое устройство.");
                }
                catch (IOException) { } catch (ObjectDisposedException) { }
        }
        finally { source?.Dispose(); }
    }
    /// <summary>
    /// Hosted mode forwards the text to the service. Otherwise text is sent only with the owner
    /// desktop present, dropped when over 1 048 576 UTF-8 bytes, and an IOException from one peer
    /// does not stop delivery to the rest.
    /// </summary>
    public void SendClipboard(string text)
    {
        if (hosted is not null)
        {
            hosted.Call("clipboard", new { text = text ?? "" });
            return;
        }
        if (!OwnerDesktopAvailable) return;
        var bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); if (bytes.Length > 1_048_576) return;
        HostDesktopSession[] snapshot; lock (gate) snapshot = [.. sessions];
        foreach (var peer in snapshot) if (peer.Active && peer.ClipboardEnabled) try { peer.SendClipboard(bytes); } catch (IOException) { }
    }

    /// <summary>
    /// Disposes a snapshot; each session's Ended handler removes it from the list afterwards.
    /// </summary>
    public void DisconnectAll()
    {
        if (hosted is not null) { hosted.Call("disconnect", null); return; }
        HostDesktopSession[] snapshot;
        lock (gate) snapshot = [.. sessions];
        foreach (var peer in snapshot) peer.Dispose();
    }

    /// <summary>
    /// Idempotent through closed. Standalone teardown stops the identity monitor first so it cannot
    /// start a new registration, then ends sessions, usage and reports, waits up to 3 s for
    /// registration to stop, and disposes the identity last.
    /// </summary>
    public void Dispose()
    {
        lock (gate) { if (closed) return; closed = true; }
        if (hosted is not null) { hosted.Dispose(); Identity.Dispose(); return; }
        StopIdentityMonitor();
        DisconnectAll(); ExpireHostedUsage(); reports?.Dispose(); registration?.Dispose(); registration?.WaitStopped(3000);
        PortalAccess.Stop();
        Identity.Dispose();
    }

    /// <summary>
    /// Uses server-signed time when the clock has one, otherwise local UTC seconds.
    /// </summary>
    private long AuthenticatorEpoch() => serverClock.TryNow(out var now) ? now : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Created once under the lock and reused for every session and setting change.
    /// </summary>
    private AuthenticatorStore RemoteAuthenticator()
    {
        lock (gate) return remoteAuthenticator ??= new(profile, AuthenticatorEpoch);
    }
    public bool RemoteAuthenticatorEnabled => hosted is null ? RemoteAuthenticator().Enabled : hostedAuthenticator;
    /// <summary>
    /// Requires a 32-character secret and a 6-character code; returns the recovery codes. The
    /// revision bump and disconnect force current peers through the new second factor.
    /// </summary>
    public string[] EnableAuthenticator(string secret, string code)
    {
        if (secret?.Length != 32 || code?.Length != 6) throw new ArgumentException("Введите 6 цифр из аутентификатора.");
        if (hosted is not null)
        {
            var result = hosted.Call("auth-enable", new { secret, code });
            hosted.Refresh();
            return JsonSerializer.Deserialize<string[]>(result.GetProperty("recovery"))!;
        }
        string[] recoveryCodes;
        lock (gate) { recoveryCodes = RemoteAuthenticator().Enable(secret, code); accessRevision++; }
        DisconnectAll();
        return recoveryCodes;
    }
    /// <summary>
    /// Accepts up to 32 characters so either an authenticator code or a recovery code fits;
    /// sessions are disconnected only when disabling succeeded.
    /// </summary>
    public bool DisableAuthenticator(string code)
    {
        if (code is null || code.Length > 32) throw new ArgumentException("Введите код из аутентификатора или резервный код.");
        if (hosted is not null)
        {
            var disabled = HostIpc.Flag(hosted.Call("auth-disable", new { code }), "disabled");
            hosted.Refresh();
            return disabled;
        }
        bool disabled2;
        lock (gate) { disabled2 = RemoteAuthenticator().Disable(code); if (disabled2) accessRevision++; }
        if (disabled2) DisconnectAll();
        return disabled2;
    }

    /// <summary>
    /// Fetches signed account time by posting a nonce to "device-time" and checking it with the
    /// plan key; throws when either account setting is missing.
    /// </summary>
    private long AccountEpoch()
    {
        if (Config.Account is null || Config.AccountPlanKey is null) throw new System.Security.Cryptography.CryptographicException("Signed account time configuration");
        AccountTransport api = new(Config.Account);
        return serverClock.Now(nonce => api.Post("device-time", new { nonce }, null), Config.AccountPlanKey);
    }

    /// <summary>
    /// Signs the ID and signed time; presence fields are added only while registration is healthy,
    /// binding this instance's presence session to the same timestamp.
    /// </summary>
    private Dictionary<string, object?> DevicePlanProof()
    {
        var at = AccountEpoch(); var id = Identity.Id; var key = Convert.ToHexString(Identity.PublicKey).ToLowerInvariant();
        Dictionary<string, object?> proof = new() { ["id"]=id, ["key"]=key, ["at"]=at,
            ["signature"]=Convert.ToBase64String(Identity.SignProof("soldelin-device-v1:"+id+":"+at)), ["presence_supported"]=true };
        if (RegistrationHealthy)
        {
            proof["presence_session"] = presenceSession;
            proof["presence_signature"] = Convert.ToBase64String(Identity.SignProof("soldelin-device-presence-v1:"+id+":"+at+":"+presenceSession));
        }
        return proof;
    }

    /// <summary>
    /// Asks the account server whether the device ID should change and applies it. It refuses while
    /// the ID is unassigned, account settings are missing, or any session or hosted usage is open,
    /// and checks the returned key against this device. An unchanged plan returns true; a change
    /// rechecks the same conditions and that the ID did not move during the request.
    /// </summary>
    public bool RefreshIdentityPlan()
    {
        if (hosted is not null)
        {
            var changed = hosted.Call("refresh-plan", null).GetBoolean();
            hosted.Refresh();
            return changed;
        }
        if (Identity.Id.Length == 0 || Config.Account is null || Config.AccountPlanKey is null) return false;
        lock (gate)
            if (closed || changingIdentity || HasOutgoingUsage || sessions.Any(peer => peer.Active)) return false;
        var expectedId = Identity.Id; var key = Convert.ToHexString(Identity.PublicKey).ToLowerInvariant();
        var proof = LegacyProductionAccountAdapter.VerifyPlan(new AccountTransport(Config.Account).Post("device-plan", DevicePlanProof(), null),
            expectedId, Identity.OriginalId, key, Config.AccountPlanKey, AccountEpoch());
        if (AccountJson.Text(proof, "key", "") != key) throw new System.Security.Cryptography.CryptographicException("Device plan key scope");
        var id = AccountJson.Text(proof, "id", ""); var originalId = AccountJson.Text(proof, "original_id", "");
        if (id == Identity.Id && originalId == Identity.OriginalId) return true;
        HostRegistration? old;
        HostDesktopSession[] active;
        lock (gate)
        {
            if (closed || changingIdentity || Identity.Id != expectedId || HasOutgoingUsage || sessions.Any(peer => peer.Active))
                return false;
            // From here no invitation is accepted; the old registration is detached first so its
            // StateChanged events are ignored.
            changingIdentity = true;
            old = registration; registration = null; RegistrationHealthy = false;
            active = [.. sessions];
        }
        try
        {
            foreach (var peer in active) peer.Dispose();
            // Waits up to 2.5 s for the old registration to stop before the identity changes and a
            // new registration starts.
            old?.Dispose(); old?.WaitStopped(2500);
            lock (gate)
            {
                if (closed) return false;
                Identity.ApplyPlan(id, originalId);
            }
            IdChanged?.Invoke(id);
            StartRegistration();
            return true;
        }
        finally { lock (gate) changingIdentity = false; }
    }

    /// <summary>
    /// Background loop that refreshes the ID plan only while registration is healthy. Delay is 30 s
    /// doubled per consecutive failure, capped at 120 s, plus 0–9999 ms of random jitter: failures
    /// 0, 1, 2, 3 give 30, 60, 120, 120 s before jitter.
    /// </summary>
    private void StartIdentityMonitor()
    {
        if (Config.Account is null || Config.AccountPlanKey is null) return;
        identityWorker = new Thread(() =>
        {
            var failures = 0;
            while (!identityStop.IsCancellationRequested)
            {
                try
                {
                    if (RegistrationHealthy) RefreshIdentityPlan();
                    failures = 0;
                }
                catch (Exception ex) when (ex is IOException or AccountException or SocketException or System.Security.Authentication.AuthenticationException
                    or TimeoutException or System.Security.Cryptography.CryptographicException or ObjectDisposedException)
                {
                    failures = Math.Min(3, failures + 1);
                }
                var delayMs = Math.Min(120_000, 30_000 * (1 << failures)) + BitConverter.ToUInt16(Crypto.Random(2)) % 10_000;
                // WaitOne returns true when identityStop is cancelled, which ends the loop
                // immediately instead of after the delay.
                if (identityStop.Token.WaitHandle.WaitOne(delayMs)) break;
            }
        }) { IsBackground = true, Name = "SoldeLin ID plan" };
        identityWorker.Start();
    }

    /// <summary>
    /// The token source is disposed only when the worker joined within 3 s or was never started (a
    /// null Join result counts as stopped).
    /// </summary>
    private void StopIdentityMonitor() { identityStop.Cancel(); if (identityWorker?.Join(3000) != false) identityStop.Dispose(); }

    /// <summary>
    /// Counts both service-tracked usage tokens and local outgoing viewers; either blocks an ID
    /// change.
    /// </summary>
    private bool HasOutgoingUsage { get { lock (gate) return hostedUsage.Count > 0 || outgoing.Count > 0; } }
    /// <summary>
    /// Reporting exists only when configured; timestamps come from signed account time when a plan
    /// key is set, otherwise from SessionReports.Epoch.
    /// </summary>
    private void StartUsageReporting() { if (Config.SessionReporting && reports is null) reports = new(Identity, () => RegistrationHealthy, () => Config.AccountPlanKey is null ? SessionReports.Epoch() : AccountEpoch()); }

    /// <summary>
    /// Duplicate tokens are ignored; a 33rd distinct token throws rather than growing the table.
    /// </summary>
    internal void PendingHostedUsage(string token)
    {
        if (token.Length != 32) throw new ArgumentException("Usage token");
        lock (gate)
        {
            if (closed || hostedUsage.ContainsKey(token)) return;
            if (hostedUsage.Count >= 32) throw new InvalidOperationException("Too many owner sessions");
            hostedUsage.Add(token, new());
        }
    }

    /// <summary>
    /// Registers the token if needed, then marks it started so a repeated open does nothing. The
    /// report is opened outside the lock; if the token was closed or expired meanwhile, the new
    /// entry is ended at once. A failing Begin leaves the entry null.
    /// </summary>
    internal void OpenHostedUsage(string token, string peer, ulong correlation, bool direct, string? relay, string? gateway)
    {
        PendingHostedUsage(token);
        HostedUsage? record;
        lock (gate)
        {
            if (!hostedUsage.TryGetValue(token, out record) || record.Started) return;
            record.Started = true;
        }
        SessionReports.Entry? entry = null;
        try { entry = reports?.Begin(peer, "outgoing", correlation, direct, relay, gateway); }
        catch (Exception) { }
        lock (gate) if (hostedUsage.TryGetValue(token, out var current) && ReferenceEquals(current, record))
            { record.Entry = entry; return; }
        reports?.End(entry);
    }

    /// <summary>
    /// Unknown tokens are ignored; the report ends outside the lock.
    /// </summary>
    internal void CloseHostedUsage(string token)
    {
        HostedUsage? record;
        lock (gate) if (!hostedUsage.Remove(token, out record)) return;
        reports?.End(record.Entry);
    }

    /// <summary>
    /// Empties the table under the lock and ends every report outside it.
    /// </summary>
    internal void ExpireHostedUsage()
    {
        HostedUsage[] records;
        lock (gate) { records = new HostedUsage[hostedUsage.Count]; hostedUsage.Values.CopyTo(records, 0); hostedUsage.Clear(); }
        foreach (var record in records) reports?.End(record.Entry);
    }
    /// <summary>
    /// Hosted mode sends pending, open and close calls to the service, serialised by chaining each
    /// onto the previous task so they arrive in order without blocking viewer events; call failures
    /// are ignored. Standalone mode tracks the viewer in outgoing and reports locally.
    /// </summary>
    private ViewerDesktopSession TrackViewer(ViewerDesktopSession viewer, string target)
    {
        if (hosted is not null)
        {
            var token = Guid.NewGuid().ToString("N");
            object serial = new(); Task pending = Task.CompletedTask;
            void Send(string action, object data)
            {
                lock (serial) pending = pending.ContinueWith(_ =>
                {
                    try { hosted.Call(action, data); } catch (Exception) { }
                }, TaskScheduler.Default);
            }
            Send("usage-pending", new { token });
            viewer.Connected += () => Send("usage-open", new { token, peer = target, correlation = viewer.UsageSessionId, direct = viewer.IsDirect,
                relay = viewer.RelayName ?? "", gateway = viewer.RelayAddress ?? "" });
            viewer.Ended += _ => Send("usage-close", new { token });
            return viewer;
        }
        SessionReports.Entry? report = null;
        lock (gate) outgoing.Add(viewer);
        viewer.Connected += () => { try { report = reports?.Begin(target, "outgoing", viewer.UsageSessionId, viewer.IsDirect, viewer.RelayName, viewer.RelayAddress); } catch (Exception) { } };
        viewer.Ended += _ =>
        {
            reports?.End(report);
            lock (gate) outgoing.Remove(viewer);
        };
        return viewer;
    }

    /// <summary>
    /// Opens a report when the incoming session connects and ends it when the session ends; a
    /// failing Begin is ignored.
    /// </summary>
    private void TrackIncoming(HostDesktopSession host, RelayInvitation invitation)
    {
        SessionReports.Entry? report = null;
        host.Connected += () => { try { report = reports?.Begin(host.UsagePeer, "incoming", host.UsageSessionId, invitation.IsDirect, invitation.RelayName, invitation.Route.Host); } catch (Exception) { } };
        host.Ended += _ => reports?.End(report);
    }

    /// <summary>
    /// Drops expired leases on every read and is true while any unexpired lease remains.
    /// </summary>
    internal bool SecurityPaused
    {
        get
        {
            lock (gate)
            {
                var now = Environment.TickCount64;
                foreach (var id in securityLeases.Where(value => value.Value <= now).Select(value => value.Key).ToArray()) securityLeases.Remove(id);
                return securityLeases.Count > 0;
            }
        }
    }

    /// <summary>
    /// Id must be 32 lowercase hex digits. Activating a new lease disconnects all sessions, while
    /// renewing an existing one only extends its deadline by 15 s; at most 32 distinct leases are
    /// kept, and releasing removes the lease at once.
    /// </summary>
    internal void SecurityLease(string id, bool active)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$")) throw new InvalidDataException("Local security lease");
        if (hosted is not null) { hosted.Call("security-lease", new { id, active }); return; }
        var disconnect = false;
        lock (gate)
        {
            if (active)
            {
                if (securityLeases.Count >= 32 && !securityLeases.ContainsKey(id)) throw new IOException("Слишком много окон безопасности.");
                disconnect = !securityLeases.ContainsKey(id);
                securityLeases[id] = Environment.TickCount64 + 15_000;
            }
            else securityLeases.Remove(id);
        }
        if (disconnect) DisconnectAll();
    }
}
