/*
 * Main picks a run mode from the first argument: a test or service runner whose result becomes the
 * exit code, or the desktop window, which takes an activation handle and a profile, runs Avalonia
 * until it exits and may relaunch the program. GioProxy asks the GIO default resolver which
 * proxies apply to a URL on a private GLib main context, and raises Changed when watched GNOME
 * proxy settings change. FeatureTests and FileProtocolTest are laboratory runs that report or
 * throw on each check, sharing one profile or scratch directory whose contents later steps depend
 * on.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QRCoder;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

/// <summary>
/// The start: with no argument the window; otherwise one of the service, self-test and laboratory
/// modes, whose Run result is the exit code.
/// </summary>
public static class Program
{
    /// <summary>
    /// Only the window path assigns this, after the single-instance check; the mode runners return
    /// before it is set, so it stays null there.
    /// </summary>
    public static Profile Profile { get; private set; } = null!;
    public static AppActivation? Activation { get; private set; }
    public static bool RenderTest { get; private set; }
    public static bool StartMinimized { get; private set; }
    /// <summary>
    /// Public setter so code running inside the Avalonia lifetime can request a relaunch; Main
    /// reads it only after the lifetime and both disposals have finished.
    /// </summary>
    public static bool RestartAfterSetup { get; set; }
    /// <summary>
    /// Set before HostProcess.Run starts, so anything consulted during the service run already sees
    /// service mode.
    /// </summary>
    public static bool HostServiceMode { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Only the first argument selects the mode; the flags below are found anywhere by
            // Contains. For example, "--service --laboratory" calls HostProcess.Run(true), and
            // "--minimized --render-test" sets both window flags.
            switch (args.FirstOrDefault())
            {
                case "--selftest": return SelfTest.Run();
                case "--integration-test": return IntegrationTest.Run();
                case "--service": HostServiceMode = true; return HostProcess.Run(args.Contains("--laboratory"));
                case "--bridge-test": return HostBridgeTest.Run();
                case "--viewer-lab-test": return ViewerFunctionalLabTest.Run();
                case "--account-lab-test": return AccountFunctionalLabTest.Run();
                case "--identity-lab-test": return IdentityRegistrationLabTest.Run();
                case "--native-policy-test": return NativePolicyTest.Run();
                // null is the empty command line; all three cases fall through to the window.
                case null or "--minimized" or "--render-test": break;
                // An unknown first argument exits with 2, kept apart from the 1 returned for
                // caught runtime failures.
                default: Console.Error.WriteLine("SoldeLin: неизвестный параметр " + args[0]); return 2;
            }
            StartMinimized = args.Contains("--minimized");
            RenderTest = args.Contains("--render-test");
            // A running copy is brought to the front before this one takes the profile lock.
            if (!RenderTest && AppActivation.TryActivate(System.IO.Path.GetFullPath(Profile.Default))) return 0;
            Profile = new Profile(null, HostBridgeClient.Configured);
            try
            {
                // A render test neither asks a running copy to activate nor registers itself, so
                // it can run beside an open window.
                if (!RenderTest) Activation = new AppActivation(Profile.Path);
                ClipboardFilesManager.PreparePlatform();
                // Blocks until the desktop lifetime ends; the finally then releases the activation
                // handle before the profile.
                AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
            }
            finally { Activation?.Dispose(); Profile.Dispose(); }
            // Avalonia cannot be set up twice, so a new process reads the installed service afresh.
            if (RestartAfterSetup && Environment.ProcessPath is { } program)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = false });
            return 0;
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or DllNotFoundException
            or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // Only the listed exception types become a message and exit code 1; any other
            // exception leaves Main.
            Console.Error.WriteLine("SoldeLin: " + error.Message);
            return 1;
        }
    }
}

/// <summary>
/// Owns the thread-default GLib main context and the GSettings objects it creates, so Dispose pops
/// that context on the calling thread, matching the thread that ran the first Lookup.
/// </summary>
internal sealed class GioProxy : IDisposable
{
    const string Gio = "libgio-2.0.so.0", Glib = "libglib-2.0.so.0", Object = "libgobject-2.0.so.0";
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void SettingsChanged(nint settings, nint key, nint data);
    [DllImport(Gio)] static extern nint g_proxy_resolver_get_default();
    [DllImport(Gio)] static extern nint g_proxy_resolver_lookup(nint resolver, [MarshalAs(UnmanagedType.LPUTF8Str)] string uri, nint cancellable, out nint error);
    [DllImport(Gio)] static extern nint g_cancellable_new();
    [DllImport(Gio)] static extern nint g_settings_schema_source_get_default();
    [DllImport(Gio)] static extern nint g_settings_schema_source_lookup(nint source, [MarshalAs(UnmanagedType.LPUTF8Str)] string schema, int recursive);
    [DllImport(Gio)] static extern void g_settings_schema_unref(nint schema);
    [DllImport(Gio)] static extern nint g_settings_new_full(nint schema, nint backend, nint path);
    [DllImport(Gio)] static extern nint g_settings_get_value(nint settings, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(Glib)] static extern void g_variant_unref(nint value);
    [DllImport(Object)] static extern ulong g_signal_connect_data(nint instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string signal, SettingsChanged callback, nint data, nint destroy, int flags);
    [DllImport(Object)] static extern void g_signal_handler_disconnect(nint instance, ulong handler);
    [DllImport(Gio)] static extern void g_cancellable_cancel(nint value);
    [DllImport(Object)] static extern void g_object_unref(nint value);
    [DllImport(Glib)] static extern void g_strfreev(nint value);
    [DllImport(Glib)] static extern void g_error_free(nint value);
    [DllImport(Glib)] static extern nint g_main_context_new();
    [DllImport(Glib)] static extern void g_main_context_push_thread_default(nint context);
    [DllImport(Glib)] static extern void g_main_context_pop_thread_default(nint context);
    [DllImport(Glib)] static extern void g_main_context_unref(nint context);
    [DllImport(Glib)] static extern int g_main_context_iteration(nint context, int mayBlock);
    /// <summary>
    /// Zero means not set up: Initialize tests resolver, Pump and Dispose test context.
    /// </summary>
    nint context, resolver;
    /// <summary>
    /// Each GSettings object is paired with its handler id so Dispose can disconnect the handler
    /// and drop the object reference.
    /// </summary>
    readonly List<Tuple<nint, ulong>> watchers = [];
    /// <summary>
    /// Kept in a field so the garbage collector keeps the delegate alive while GLib holds its
    /// function pointer.
    /// </summary>
    SettingsChanged? changed;
    /// <summary>
    /// Raised for a change to any watched key, whatever key it is.
    /// </summary>
    internal Action? Changed;
    void Initialize()
    {
        // If a previous call created the context but then threw, the context is reused rather than
        // pushed a second time.
        if (resolver != 0) return;
        // The context becomes thread-default before any GSettings object is made, so their change
        // signals are queued to this context, which Pump drains.
        if (context == 0) { context = g_main_context_new(); g_main_context_push_thread_default(context); }
        resolver = g_proxy_resolver_get_default();
        // The default resolver is not owned here, so Dispose only forgets it and never
        // unreferences it.
        if (resolver == 0) throw new IOException("Системный обработчик прокси недоступен.");
        changed = (settings, key, data) => Changed?.Invoke();
        var source = g_settings_schema_source_get_default();
        // Without a schema source no watchers are made; lookups still go through the resolver.
        if (source != 0)
        {
            // The base schema is watched first, then one child schema per protocol; only http also
            // watches its authentication keys.
            Watch(source, "org.gnome.system.proxy", ["mode", "autoconfig-url", "ignore-hosts", "use-same-proxy"]);
            foreach (var protocol in new[] { "http", "https", "socks" })
                Watch(source, "org.gnome.system.proxy." + protocol, protocol == "http"
                    ? ["host", "port", "use-authentication", "authentication-user", "authentication-password"]
                    : ["host", "port"]);
        }
    }
    void Watch(nint source, string name, string[] keys)
    {
        // A recursive lookup also searches parent sources; a schema that is not installed is
        // skipped silently.
        var schema = g_settings_schema_source_lookup(source, name, 1);
        if (schema == 0) return;
        nint settings;
        // The schema reference is released in every case; the settings object keeps its own.
        try { settings = g_settings_new_full(schema, 0, 0); }
        finally { g_settings_schema_unref(schema); }
        if (settings == 0) return;
        // The handler is connected before the keys are read, because GSettings only reports
        // changes to keys read while a handler is attached.
        watchers.Add(Tuple.Create(settings, g_signal_connect_data(settings, "changed", changed!, 0, 0, 0)));
        // Each value is read only to arm notification and is released at once.
        foreach (var key in keys) { var value = g_settings_get_value(settings, key); if (value != 0) g_variant_unref(value); }
    }
    // GLib queues the immediate GSettings notification from a separate worker thread.
    // Keep that queue drained on Avalonia's UI thread: observation must not depend on
    // an unrelated UI event that may not arrive before the next measurement decision.
    internal void Pump()
    {
        if (context == 0) return;
        // Non-blocking; at most 16 dispatches per call, so a burst of notifications cannot hold
        // the UI thread, and the rest wait for the next call.
        for (var bounded = 0; bounded < 16 && g_main_context_iteration(context, 0) != 0; bounded++) { }
    }
    // Messages can arrive on whatever thread receives input. Give GIO a stable worker
    // and cancel a silent lookup on shutdown rather than leaving control suspended.
    internal string[] Lookup(string url, CancellationToken token)
    {
        Initialize();
        // Pending change notifications are delivered before this answer is computed.
        Pump();
        var cancel = g_cancellable_new();
        nint list = 0, error = 0;
        try
        {
            // Cancelling the token cancels the native lookup; the registration is disposed when
            // the try block ends, before the finally drops the cancellable.
            using var registration = token.Register(() => g_cancellable_cancel(cancel));
            list = g_proxy_resolver_lookup(resolver, url, cancel, out error);
            // Cancellation is reported in preference to any GError; the finally still frees that
            // error.
            token.ThrowIfCancellationRequested();
            if (error != 0 || list == 0) throw new IOException("Не удалось прочитать системные настройки прокси.");
            var entries = new List<string>();
            // The result is a null-terminated string array read pointer by pointer: at most 16
            // entries plus the terminator. Two proxies return at index 2; a nonzero pointer in
            // slot 16 means too many.
            for (var index = 0; index <= 16; index++)
            {
                var item = Marshal.ReadIntPtr(list, index * IntPtr.Size);
                if (item == 0) return entries.ToArray();
                if (index == 16) throw new IOException("Слишком много системных прокси.");
                int length = 0;
                while (length <= 4096 && Marshal.ReadByte(item, length) != 0) length++;
                if (length > 4096) throw new IOException("Адрес системного прокси слишком длинный.");
                entries.Add(Marshal.PtrToStringUTF8(item, length));
            }
            throw new IOException("Недопустимый список системных прокси.");
        }
        finally
        {
            // The native array and its strings are freed only here, after copying into managed
            // strings.
            if (list != 0) g_strfreev(list);
            if (error != 0) g_error_free(error);
            g_object_unref(cancel);
        }
    }
    public void Dispose()
    {
        // Dispose does nothing if Initialize never ran.
        if (context == 0) return;
        foreach (var notifier in watchers) { g_signal_handler_disconnect(notifier.Item1, notifier.Item2); g_object_unref(notifier.Item1); }
        watchers.Clear();
        g_main_context_pop_thread_default(context);
        g_main_context_unref(context);
        // Reset to zero, so a later Lookup initializes again with a fresh context and fresh
        // watchers.
        context = resolver = 0;
    }
}

internal static class DesktopUser
{
    // The platform library owns validation of the process identity. Probing a bogus
    // numeric identity elsewhere yields an unbounded, signal-sensitive scan instead.
    [DllImport("soldelin-platform", CallingConvention = CallingConvention.Cdecl)]
    static extern uint RuDesktopUidMinimum();

    /// <summary>
    /// Accepts uids from the platform minimum up to int.MaxValue; for example 4000000000 is
    /// rejected whatever the minimum. The native minimum is fetched on every call.
    /// </summary>
    internal static bool IsOrdinary(uint uid) => uid >= RuDesktopUidMinimum() && uid <= int.MaxValue;
}

/// <summary>
/// Each check passes its result and description to the caller's callback. The steps share the
/// profile directory, so their order matters: the saved access settings feed the host login, and
/// sessions from one account instance are restored or rejected by the next.
/// </summary>
public static class FeatureTests
{
    public static void Run(string profile, Action<bool, string> check)
    {
        using var received = new System.Threading.ManualResetEvent(false);
        // The activation is disposed at the end of this block, before the remaining checks.
        using (var activation = new AppActivation(profile))
        {
            activation.Bind(() => received.Set());
            // The second activation must both succeed and fire the bound callback within 2000 ms.
            check(AppActivation.TryActivate(profile) && received.WaitOne(2000), "Second launch activates the existing owner-only instance");
        }
        var settings = new AccessSettings { Password = "LaboratoryPassword456", WithoutConfirmation = true, AllowControl = false, AllowFileWrite = false };
        settings.Save(profile);
        var restored = AccessSettings.Load(profile);
        check(restored.Password == settings.Password && restored.WithoutConfirmation && !restored.AllowControl && !restored.AllowFileWrite, "Permanent password and consent policy survive restart");
        var stored = System.IO.File.ReadAllBytes(System.IO.Path.Combine(profile, "access.sealed"));
        // Passes only if the sealed file's bytes do not contain the password as UTF-8 text and
        // neither group nor others may read it.
        check(!System.Text.Encoding.UTF8.GetString(stored).Contains(settings.Password) && (System.IO.File.GetUnixFileMode(System.IO.Path.Combine(profile, "access.sealed")) & (System.IO.UnixFileMode.GroupRead | System.IO.UnixFileMode.OtherRead)) == 0, "Permanent password is sealed and owner-only");
        using (var host = new HostAuthorization("735601141", "temporary-lab".ToCharArray(), settings.Password.ToCharArray(), false))
        {
            // Fields 1 and 2 of the challenge's child 9 are the inputs that PasswordProof combines
            // with the permanent password.
            var challengeBody = new Wire.Reader(host.Challenge).Child(9);
            var proof = Crypto.PasswordProof(settings.Password.ToCharArray(), System.Text.Encoding.UTF8.GetBytes(challengeBody.Text(1)), System.Text.Encoding.UTF8.GetBytes(challengeBody.Text(2)));
            var login = new Wire.Writer().Message(7, new Wire.Writer().Text(1, "735601141").Bytes(2, proof).Text(4, "735601142").Text(5, "isolated-test")).ToArray();
            // Even a valid permanent-password proof must leave the host waiting for approval, with
            // capture and input still off.
            var pending = host.ReceiveLogin(login, out long requestId, out _, false);
            check(pending == HostLoginResult.ConsentRequired && !host.CanCapture && !host.CanInput, "Permanent password cannot bypass pending owner authorization");
            check(host.Approve(requestId, true) && host.CanCapture && host.CanInput, "Permanent-password session activates only after granted policy");
        }

        // A deliberately password-free fixture so the product's token and
        // persistence paths run without embedding a real third-party account.
        var fixture = new AccountFixture
        {
            rows = [new Dictionary<string, object?> { ["id"] = "735601143", ["name"] = "Test device", ["favorite"] = true, ["revision"] = 1L }],
        };
        // The reply values are set one by one because the later steps change replyOwner and
        // logoutStatus and reset them.
        fixture.credential = new string('A', 43);
        fixture.replyOwner = "owner@example.test";
        fixture.requests = 0;
        fixture.providerToken = null;
        fixture.logoutStatus = 200;
        // Every server call of this account goes through fixture.Respond, so the checks can count
        // requests and see the tokens sent.
        var restart = new LinuxAccount(profile, fixture.Respond);
        restart.Login(fixture.replyOwner, "not-saved-password");
        check(restart.SignedIn && restart.Username == fixture.replyOwner && AccountJson.Rows(restart.State, "contacts").Length == 1, "Account token is bound to authenticated owner and cloud book");
        var sameProfile = new LinuxAccount(profile, fixture.Respond);
        sameProfile.Restore();
        check(sameProfile.SignedIn && sameProfile.Username == fixture.replyOwner, "Sealed account session restores through server authentication");
        fixture.replyOwner = "another@example.test";
        var rejected = false;
        // A third instance on the same profile must refuse the sealed session when the state reply
        // names another owner.
        try { new LinuxAccount(profile, fixture.Respond).Restore(); } catch (InvalidDataException) { rejected = true; }
        check(rejected, "Account restoration rejects a different response owner");
        fixture.replyOwner = "owner@example.test";
        // A visible per-account provider link must promote provider membership,
        // not carry account A's app token into B's independent provider session.
        restart.ProviderRequest("oauth-start", new { provider = "yandex" }, false);
        check(fixture.providerToken is null, "Provider sign-in does not send a different account's session token");
        restart.ProviderRequest("oauth-start", new { provider = "yandex" }, true);
        check(fixture.providerToken == fixture.credential, "Linking a provider uses only the signed-in account token");
        // Taken before the rejected calls, so an unchanged count shows they failed before any
        // request was sent.
        var requestCountBeforeRejectedAction = fixture.requests;
        rejected = false;
        try { restart.ProviderRequest("admin-delete", new { }, true); } catch (ArgumentException) { rejected = true; }
        check(rejected && fixture.requests == requestCountBeforeRejectedAction, "Provider UI cannot call arbitrary authenticated API actions");
        rejected = false;
        try { restart.ProviderRequest("oauth-register", new { document = "wrong-document" }, false); } catch (AccountException) { rejected = true; }
        check(rejected && fixture.requests == requestCountBeforeRejectedAction, "Provider registration rejects stale/unaccepted consent before any network request");
        rejected = false;
        try { restart.AcceptProviderLogin(new() { ["username"] = "impostor@example.test", ["token"] = fixture.credential }); } catch (InvalidDataException) { rejected = true; }
        check(rejected && restart.Username == fixture.replyOwner, "Provider login is verified against token-authenticated state and cannot switch to an unproven email");
        // The history store lives in its own folder inside the profile; Single requires the merge
        // to have produced exactly one entry.
        var history = new HistoryStore(System.IO.Path.Combine(profile, "history-account"));
        history.Merge(restart.State);
        var seen = history.Items.Single();
        seen.Seen = DateTime.UtcNow;
        history.Save(seen);
        var reopened = new HistoryStore(System.IO.Path.Combine(profile, "history-account"));
        check(reopened.Items.Single().Favorite && reopened.Items.Single().InBook && reopened.Items.Single().Id == "735601143", "Address book and favorites survive profile restart");
        // An empty contacts list must clear the book and favorite flags while the entry itself
        // stays.
        reopened.Merge(new Dictionary<string, object?> { ["contacts"] = Array.Empty<object?>() });
        check(!reopened.Items.Single().InBook && !reopened.Items.Single().Favorite, "Cloud removal clears stale book and favorite flags while retaining history");
        sameProfile.Logout();
        check(!sameProfile.SignedIn && !System.IO.File.Exists(System.IO.Path.Combine(profile, "account-test.sealed")), "Logout revokes token and removes sealed session");
        // A cryptographically valid response does not prove that the credential survived:
        // account deletion or manual revocation can race with an opaque logout response.
        fixture.logoutStatus = 401;
        restart.Login(fixture.replyOwner, "not-saved-password");
        restart.Logout();
        check(!restart.SignedIn && restart.State.Count == 0 && !System.IO.File.Exists(System.IO.Path.Combine(profile, "account-test.sealed")), "Already-revoked server session completes logout and clears private account state");
        var logoutBeforeRepeat = fixture.requests;
        // The count must not move: with nothing signed in, Logout sends no request.
        restart.Logout();
        check(fixture.requests == logoutBeforeRepeat, "Repeated local logout sends no stale credential");
        // 503 must surface as an AccountException with that status while the local account data is
        // still cleared.
        fixture.logoutStatus = 503;
        restart.Login(fixture.replyOwner, "not-saved-password");
        AccountException? transportFailure = null;
        try { restart.Logout(); } catch (AccountException error) when (error.Status == 503) { transportFailure = error; }
        check(transportFailure is not null && !restart.SignedIn && restart.State.Count == 0 && !System.IO.File.Exists(System.IO.Path.Combine(profile, "account-test.sealed")), "Logout transport failure remains visible while local account data and credentials stay cleared");
    }

    /// <summary>
    /// Answers account actions in process and counts every call. Its login reply names a different
    /// user than its state reply, and the checks expect the state owner, so identity comes from the
    /// state response. Logout throws the configured status unless it is 200, and any other action
    /// throws to fail the run.
    /// </summary>
    sealed class AccountFixture
    {
        public int requests;
        public string? credential, replyOwner;
        public object[]? rows;
        public string? providerToken;
        public int logoutStatus;

        internal Dictionary<string, object?> Respond(string action, object data, string? token)
        {
            requests++;
            if (action == "login") return new() { ["username"] = "principal-lab", ["token"] = credential };
            if (action == "state") return new() { ["username"] = replyOwner, ["contacts"] = rows, ["devices"] = Array.Empty<object>(), ["numbers"] = Array.Empty<object>() };
            if (action == "oauth-start")
            {
                // Records the token passed to oauth-start, which is null when the call is made
                // without the account token.
                providerToken = token;
                return new() { ["claim"] = new string('B', 43) };
            }
            if (action == "logout")
            {
                if (logoutStatus != 200) throw new AccountException(logoutStatus, "Fixture logout response");
                return [];
            }
            throw new Exception("Unexpected test request");
        }
    }
}

/// <summary>
/// Client and server run on one queue; the flag in each tuple says which side receives the bytes
/// (true goes to the server). A single worker delivers messages in order, and each step waits on an
/// event the client raises.
/// </summary>
public static class FileProtocolTest
{
    public static void Run(string directory)
    {
        var root = System.IO.Path.Combine(directory, "file-root");
        var upload = System.IO.Path.Combine(directory, "upload.bin");
        var download = System.IO.Path.Combine(directory, "download.bin");
        System.IO.Directory.CreateDirectory(root);
        // Several chunks exercise offset continuation; exact bytes prove no loss or reordering.
        var expected = Crypto.Random(350001);
        System.IO.File.WriteAllBytes(upload, expected);
        // Capacity 64, so a sender blocks while 64 messages wait for the worker.
        using var messages = new System.Collections.Concurrent.BlockingCollection<Tuple<bool, byte[]>>(64);
        using var listing = new System.Threading.ManualResetEvent(false);
        using var finished = new System.Threading.ManualResetEvent(false);
        using var denied = new System.Threading.ManualResetEvent(false);
        // Filled by the first listing with the server's root path; every later remote path is
        // built from it.
        var remote = "";
        Exception? failure = null;
        var client = new FileTransferClient(data => messages.Add(Tuple.Create(true, data)));
        var server = new FileTransferServer(root, true, data => messages.Add(Tuple.Create(false, data)));
        client.Directory += (path, _) => { remote = path; listing.Set(); };
        client.Finished += (success, error) => { if (!success) failure = new IOException(error); finished.Set(); };
        client.Failed += _ => denied.Set();
        // Declines any overwrite prompt instead of leaving the transfer waiting for an answer.
        client.ConfirmOverwrite = () => Task.FromResult(false);
        var worker = new Thread(() =>
        {
            try
            {
                foreach (var item in messages.GetConsumingEnumerable())
                    if (item.Item1) server.Receive(new Wire.Reader(item.Item2));
                    else client.Receive(new Wire.Reader(item.Item2));
            }
            catch (Exception error) { failure = error; finished.Set(); listing.Set(); }
        }) { IsBackground = true };
        worker.Start();
        // The finally disposes both ends, completes the queue so the worker's loop ends, and waits
        // at most one second for it.
        try
        {
            client.List("", false);
            if (!listing.WaitOne(5000) || failure is not null) throw new Exception("File listing failed", failure);
            client.Upload(upload, remote);
            if (!finished.WaitOne(5000) || failure is not null) throw new Exception("File upload failed", failure);
            if (!System.IO.File.ReadAllBytes(System.IO.Path.Combine(root, "upload.bin")).AsSpan().SequenceEqual(expected)) throw new Exception("Uploaded contents differ");
            Console.WriteLine("PASS authorized file upload: three chunks, exact contents");
            // finished is reused for each transfer, so it is cleared before the download.
            finished.Reset();
            client.Download(System.IO.Path.Combine(remote, "upload.bin"), expected.Length, download, false);
            if (!finished.WaitOne(5000) || failure is not null) throw new Exception("File download failed", failure);
            if (!System.IO.File.ReadAllBytes(download).AsSpan().SequenceEqual(expected)) throw new Exception("Downloaded contents differ");
            Console.WriteLine("PASS file download: exact contents");
            // The client-side batch is the product path (tray selection / peer right
            // click). Upload a real tree through the same wire and receive it back,
            // exercising nested traversal rather than one direct pull manifest.
            var sourceTree = System.IO.Path.Combine(directory, "folder-upload");
            var receiveTree = System.IO.Path.Combine(directory, "folder-download");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(sourceTree, "nested"));
            System.IO.Directory.CreateDirectory(receiveTree);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(sourceTree, "nested", "part.bin"), expected);
            var batch = new FileTransferBatch(client, CancellationToken.None, _ => false);
            batch.Upload(sourceTree, remote);
            var remoteTree = TransferPaths.Child(remote, "folder-upload");
            batch.Download(remoteTree, new RemoteFileEntry { Name = "folder-upload", Directory = true }, receiveTree);
            if (!System.IO.File.ReadAllBytes(System.IO.Path.Combine(receiveTree, "folder-upload", "nested", "part.bin")).AsSpan().SequenceEqual(expected)) throw new Exception("Folder roundtrip differs");
            Console.WriteLine("PASS bounded nested folder upload and download: exact contents");
            // Planning uses CreateDirectory/CreateFile again. A symlink swapped in between
            // those operations must not redirect recursive work outside the chosen folder.
            System.IO.Directory.CreateSymbolicLink(System.IO.Path.Combine(sourceTree, "redirect"), receiveTree);
            var rejectedLink = false;
            try { batch.Upload(sourceTree, remote); } catch (System.IO.IOException) { rejectedLink = true; }
            if (!rejectedLink) throw new Exception("Folder plan followed a link");
            Console.WriteLine("PASS folder batch rejects symbolic links before transfer");
            // A path outside the shared root must raise Failed within 3000 ms.
            client.List("/etc", false);
            if (!denied.WaitOne(3000)) throw new Exception("Outside-root listing was not rejected");
            Console.WriteLine("PASS peer cannot browse outside the consented share");
        }
        finally { client.Dispose(); server.Dispose(); messages.CompleteAdding(); worker.Join(1000); }
    }
}
