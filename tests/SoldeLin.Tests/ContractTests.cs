/*
 * Runs both sides of each contract in one process: a service runtime and a window runtime joined
 * by the host bridge, the account adapter fed the personal-number window's request bodies, and the
 * direct-service routes seen through a local proxy. Other checks are handed to fixture runners
 * (startup, identity plan, content, connection), which report through Check. Process-wide settings
 * a test changes (the school network trust request, the proxy options, the direct-services switch)
 * are put back in finally blocks.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using SoldeLin.Linux;
using Xunit;

namespace SoldeLin.Tests;

// Each test runs both sides of a name contract through the program's own code, so a field renamed
// on one side only fails here. Profile and ProtectedData are process-wide, hence the collection.
[Collection("ProtectedData")]
public class ContractTests
{
    /// <summary>
    /// Host name that every production route in ProductionOriginIsOneName must end up connecting
    /// to.
    /// </summary>
    const string Origin = "soldelin.example";
    /// <summary>
    /// Passed to the fixture runners, which report each contract check as a condition and a label.
    /// </summary>
    static void Check(bool passed, string label) => Assert.True(passed, label);
    /// <summary>
    /// A new unique path on each call; the directory is not created here.
    /// </summary>
    static string Temp() => Path.Combine(Path.GetTempPath(), "soldelin-contract-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Deletion is best effort: an IOException leaves the directory behind rather than failing the
    /// test.
    /// </summary>
    static void Clean(string path) { try { Directory.Delete(path, true); } catch (IOException) { } }

    /// <summary>
    /// Peer that records each outgoing call in Got in call order, so the test can compare what the
    /// window's actions produced on the service side.
    /// </summary>
    sealed class Peer : IIncomingPeer, IFileClipboardPeer
    {
        public readonly List<string> Got = new();
        public bool Active => true; public bool ClipboardEnabled => true; public bool FileClipboardEnabled => true;
        /// <summary>
        /// These three events accept handlers but never raise them; FileClipboard is the only event
        /// that can fire, through Raise.
        /// </summary>
        public event Action<ClipboardPacket>? Clipboard { add { } remove { } } public event Action<string>? Chat { add { } remove { } } public event Action<string>? Ended { add { } remove { } }
        public event Action<byte[]>? FileClipboard;
        /// <summary>
        /// Needs a subscriber: with no handler attached, the null-forgiving invoke throws.
        /// </summary>
        public void Raise(byte[] bytes) => FileClipboard!(bytes);
        /// <summary>
        /// Got is locked by every writer and by the final comparison.
        /// </summary>
        public void SendClipboard(byte[] bytes) { lock (Got) Got.Add("clipboard " + Encoding.UTF8.GetString(bytes)); }
        public void SendChat(string text) { lock (Got) Got.Add("chat " + text); }
        public void SendFileClipboard(byte[] bytes) { lock (Got) Got.Add("file " + bytes.Length); }
        public void Dispose() { lock (Got) Got.Add("end"); }
    }

    /// <summary>
    /// Laboratory cluster config as JSON text for ConnectionConfig.Parse, with loopback routes on
    /// port 1 and one relay named lab.
    /// </summary>
    static byte[] LabConfig() => Encoding.UTF8.GetBytes("{\"clusters\":[{\"laboratory\":true,\"host\":\"127.0.0.1\",\"port\":1,\"pin\":\"" + new string('0', 64) +
        "\",\"root\":\"" + Convert.ToBase64String(new byte[32]) + "\",\"registration\":\"/id\",\"directory\":\"/id\",\"relays\":{\"lab\":{\"host\":\"127.0.0.1\",\"port\":1,\"path\":\"/relay\",\"pin\":\"" + new string('0', 64) + "\"}}}]}");

    [Fact]
    public async Task AttachedWindowAndServiceAgree()
    {
        // The pending trust request is a proxy URL and 64 characters joined by '|'; it is only
        // compared as a whole string after mirroring.
        string dir = Temp(), request = "http://proxy.example:3128/|" + new string('a', 64);
        try
        {
            // Both runtimes and the bridge use the same dir, which is where the bridge server and
            // client meet.
            using var profile = new Profile(dir, false);
            var config = ConnectionConfig.Parse(LabConfig());
            using var service = new Runtime(dir, config);
            using var server = new HostBridgeServer(service, dir);
            using var gui = new Runtime(dir, config);
            IIncomingPeer? mirrored = null;
            // Captures the peer the window runtime opens when it mirrors the service's peer.
            gui.PeerOpened = value => mirrored = value;
            // The window grants view and control, so the approval raised on the service must come
            // back with both set.
            gui.ApproveWithCancellation = (_, _, _) => Task.FromResult(new AccessDecision(true, true));
            var peer = new Peer();
            // The peer opened on the service is the one the window later mirrors.
            service.PeerOpened!(peer);
            SchoolNetworkTrust.Notify(request);
            // Set through reflection so that the snapshot check below has a true value to carry
            // across.
            typeof(Runtime).GetProperty(nameof(Runtime.RegistrationHealthy))!.SetValue(service, true);
            // The approval request starts before the window attaches; the wait below gives it 5
            // seconds to be answered by the window's callback.
            var approval = service.ApproveWithCancellation!("Viewer", false, CancellationToken.None);
            // The window's runtime attaches as it does to an installed service.
            var bridge = new HostBridgeClient(gui, dir);
            // Setting the private hosted field routes the window runtime's calls through the
            // bridge client.
            typeof(Runtime).GetField("hosted", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(gui, bridge);
            // WhenAny against a 5-second delay turns a lost approval into a failed check instead
            // of a hung test.
            Check(await Task.WhenAny(approval, Task.Delay(5000)) == approval && approval.Result.View && approval.Result.Control, "owner approval from the window reaches the service");
            // The identity, password, registration health and pending trust request read on the
            // window must equal the service's values.
            Check(gui.Identity.Id == service.Identity.Id && gui.Password == service.Password && gui.RegistrationHealthy && gui.PendingNetworkTrust == request, "snapshot fields");
            // Changes made through the window must show on the service: the permanent password on
            // both sides, and the access flag as WithoutConfirmation.
            gui.SetPermanentPassword("abcdefg1");
            Check(service.HasPermanentPassword && gui.HasPermanentPassword, "permanent password");
            gui.SetAccess("abcdefg2", true);
            Check(service.WithoutConfirmation, "access password");
            const string secret = "JBMRJ6EKCWZR0FQOGWITP2VPTILP1DCI";
            // The secret is confirmed with its code for the current 30-second step, and a
            // non-empty recovery string must come back.
            var recovery = gui.EnableAuthenticator(secret, Authenticator.Code(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30, 6));
            Check(recovery.Length > 0 && gui.RemoteAuthenticatorEnabled, "authenticator");
            // An unknown action sent over the host IPC must fail with IOException.
            Assert.Throws<IOException>(() => HostIpc.Call(dir, "no-such-action"));
            // Peer rows, peer actions and the file clipboard in both directions.
            var files = Assert.IsAssignableFrom<IFileClipboardPeer>(mirrored);
            Check(files.FileClipboardEnabled, "peer clipboard rights");
            mirrored!.SendChat("hello");
            mirrored.SendClipboard(Encoding.UTF8.GetBytes("text"));
            // The window's file clipboard is switched on before the send, which the peer records
            // as 'file 3'.
            gui.SetFileClipboardUi(true);
            files.SendFileClipboard(new byte[3]);
            using var received = new ManualResetEventSlim();
            // The handler only reacts to the 2-byte packet raised below, so the 3-byte packet sent
            // the other way cannot set it.
            files.FileClipboard += bytes => { if (bytes.Length == 2) received.Set(); };
            bridge.Start();
            peer.Raise(new byte[2]);
            Check(received.Wait(5000), "file clipboard packets reach the window");
            // Disposing the mirrored peer ends the service peer, recorded as 'end' after the three
            // sends and in their order.
            mirrored.Dispose();
            lock (peer.Got) Assert.Equal(new[] { "chat hello", "clipboard text", "file 3", "end" }, peer.Got);
        }
        finally { SchoolNetworkTrust.Configure("", null); Clean(dir); }
    }

    [Fact]
    public void ServiceStartupFixtureParses()
    {
        var dir = Temp();
        // The profile must exist while its path is handed to the startup fixture runner.
        try { using var profile = new Profile(dir, false); HostBridgeStartupTests.Run(profile.Path, Check); }
        finally { Clean(dir); }
    }

    [Fact]
    public void SignedPlanAndClockFieldsMatchTheVerifiers() => IdentityPlanTests.Run(Check);

    [Fact]
    public void SignedContentFieldsMatchTheVerifier()
    {
        var dir = Temp();
        // The content fixture runner needs the directory to exist beforehand.
        try { Directory.CreateDirectory(dir); ContentTests.Run(dir, Check); }
        finally { Clean(dir); }
    }

    [Fact]
    public void PersonalIdTransferBodyMatchesTheAdapter()
    {
        // a and b are two 64-character device keys; bound tracks which device holds the number
        // 7159421, starting on a.
        string a = new('a', 64), b = new('b', 64), token = new('T', 43), bound = a;
        int assignments = 0;
        // Builds the state from bound on each call, so after an assignment 7159421 shows on the
        // other device and the first device shows its original number again.
        Dictionary<string, object?> State() => new()
        {
            ["username"] = "owner", ["contacts"] = Array.Empty<object>(),
            ["devices"] = new object[] { new { key = a, current = bound == a ? "7159421" : "6101349", original = "6101349" }, new { key = b, current = bound == b ? "7159421" : "6101350", original = "6101350" } },
            ["numbers"] = new object[] { new { id = "7159421", owner = "owner", device = bound, revision = 1 } },
        };
        // Account backend for the adapter: login returns the token, and every other action replies
        // with the current state.
        var adapter = new LegacyProductionAccountAdapter((action, data, _) =>
        {
            if (action == "login") return new() { ["username"] = "owner", ["token"] = token };
            // Any request that reaches the backend as number counts as an assignment;
            // round-tripping data through AccountJson reads the device field as the adapter
            // encoded it.
            if (action == "number") { assignments++; bound = AccountJson.Text(AccountJson.Decode(AccountJson.Encode(data!)), "device"); }
            // Each reply is encoded and then decoded, so the adapter gets the shape it would parse
            // from JSON.
            return AccountJson.Decode(AccountJson.Encode(State()));
        });
        adapter.Login("owner", "password");
        // The window's two calls: prepare, then the confirmed move.
        var ask = Assert.Throws<AccountException>(() => adapter.Execute("number", PersonalNumberWindow.Transfer("7159421", b, true, null), token));
        Check(ask.Status == 409 && assignments == 0, "preparing a move asks for confirmation");
        // The confirmation text from the 409 reply is sent back with prepare off, and that call
        // performs the assignment.
        adapter.Execute("number", PersonalNumberWindow.Transfer("7159421", b, false, AccountJson.Text(ask.Reply, "confirmation")), token);
        Check(assignments == 1 && bound == b, "confirmed move assigns the ID");
        // Once b holds the number, the same prepare returns without a 409 and without another
        // assignment.
        adapter.Execute("number", PersonalNumberWindow.Transfer("7159421", b, true, null), token);
        Check(assignments == 1, "prepare changes nothing");
    }

    [Fact]
    public void ProductionOriginIsOneName()
    {
        var dir = Temp();
        // The direct-services switch and the proxy options are process-wide, so both are saved
        // here and restored in finally.
        bool previous = DirectServices.Enabled;
        var proxy = WindowsProxy.Options;
        // Port 0 lets the system choose a free loopback port, which is read back for the proxy
        // options.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        var targets = new List<string>();
        try
        {
            Directory.CreateDirectory(dir);
            ConnectionTests.Run(dir, Check);
            var json = "{\"direct_services\":true,\"clusters\":[{\"laboratory\":false,\"host\":\"" + Origin + "\",\"port\":443,\"registration\":\"/connect/v1/id\",\"directory\":\"/connect/v1/id\",\"root\":\"" +
                Convert.ToBase64String(new byte[32]) + "\",\"relays\":{\"main\":{\"host\":\"" + Origin + "\",\"port\":443,\"path\":\"/connect/v1/relay\"}}}]}";
            // A relay whose host is the origin is routed to port 21122 rather than the configured
            // 443.
            Check(ConnectionConfig.Parse(Encoding.UTF8.GetBytes(json)).Routes.Relay("main").Port == 21122, "relay on the origin takes the direct-service route");
            Check(SessionRelayInfo.Description(Origin + ":21117", "") == "tsk-main." + Origin, "relay report names the origin's hosts");
            // A local proxy records where the direct-service downloads connect.
            listener.Start();
            // Manual HTTP proxy aimed at the listener, so each outgoing connection first sends its
            // request line there.
            WindowsProxy.SetOptions(new ProxyOptions { Mode = "manual", Kind = "http", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port });
            _ = Task.Run(() =>
            {
                // Records only the first line of each connection and then closes it without
                // replying, so each call under test fails.
                try { while (true) using (var client = listener.AcceptTcpClient()) { var line = new StreamReader(client.GetStream()).ReadLine() ?? ""; lock (targets) targets.Add(line); } }
                catch (Exception) { }
            });
            // Runs one call that must throw and returns the first request line recorded for it, or
            // an empty string.
            string First(Action action)
            {
                lock (targets) targets.Clear();
                Assert.ThrowsAny<Exception>(action);
                lock (targets) return targets.FirstOrDefault() ?? "";
            }
            DirectServices.Configure(true);
            // Downloads and the account route must all tunnel to the origin on 21122, although the
            // account route was configured with port 443.
            string expected = "CONNECT " + Origin + ":21122 HTTP/1.1";
            Assert.Equal(expected, First(() => DirectHttpDownloads.PostReport(new byte[2])));
            Assert.Equal(expected, First(() => DirectHttpDownloads.PostDeviceSync("device-time", new byte[2])));
            var account = new AccountTransport(new TlsRoute(Origin, 443, "/account/v1/", null, false, true, null, null, false));
            Assert.Equal(expected, First(() => account.Post("device-time", new { nonce = "0" })));
        }
        finally { listener.Stop(); WindowsProxy.SetOptions(proxy); DirectServices.Configure(previous); Clean(dir); }
    }
}
