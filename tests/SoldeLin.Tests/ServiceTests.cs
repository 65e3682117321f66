using System.Diagnostics;
using System.Runtime.InteropServices;
using SoldeLin.Linux;
using Xunit;

namespace SoldeLin.Tests;

/// <summary>
/// The background service under an ordinary account (created here if missing): configure-service
/// true/false, and the laboratory modes run as that owner against its running service. Needs root
/// and an X display for the capture service stand-in; does nothing otherwise.
/// </summary>
public class ServiceTests : IClassFixture<LabServerFixture>
{
    const string Account = "soldelin-test";
    /// <summary>
    /// The effective user id decides Possible; kill sends signal 15 (SIGTERM) by pid, so services
    /// stop the same way a system manager would stop them.
    /// </summary>
    [DllImport("libc")] static extern uint geteuid();
    [DllImport("libc")] static extern int kill(int pid, int signal);

    static bool Possible => geteuid() == 0 && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));

    /// <summary>The test account, and a world-readable copy of the program with configure-service and the capture stand-in.</summary>
    static readonly Lazy<(int Uid, int Gid, string Home, string Folder)> Setup = new(() =>
    {
        // getent exits non-zero for an unknown account; useradd -m then gives it a home folder and
        // a nologin shell.
        if (Run("getent", ["passwd", Account]).Code != 0) Assert.Equal(0, Run("useradd", ["-m", "-s", "/usr/sbin/nologin", Account]).Code);
        // Fields of the passwd line: [2] is the uid, [3] the gid and [5] the home folder, all
        // returned in the tuple below.
        var entry = Run("getent", ["passwd", Account]).Output.Trim().Split(':');
        // Walks up from the test binary folder until it reaches the repository root that holds the
        // stub sources.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/capture-broker/capture-broker.c"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var folder = Directory.CreateTempSubdirectory("soldelin-service").FullName;
        // The copy lives until the test process exits, so every test in the run shares one build.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
        // "/." copies the folder's contents rather than the folder itself, and -a keeps file
        // modes.
        Assert.Equal(0, Run("cp", ["-a", AppContext.BaseDirectory + "/.", folder]).Code);
        File.Copy(Path.Combine(root, "native/configure-service/configure-service"), Path.Combine(folder, "configure-service"), true);
        // Built against the soldelin-capture headers and linked with X11 and XTest.
        Assert.Equal(0, Run("cc", ["-O2", "-I", Path.Combine(root, "native/soldelin-capture"), "-o", Path.Combine(folder, "capture-broker"),
            Path.Combine(root, "stubs/capture-broker/capture-broker.c"), "-lX11", "-lXtst"]).Code);
        // a+rX adds read for everyone, and execute only on folders and already executable files,
        // so the test account can traverse the copy and run the program.
        Assert.Equal(0, Run("chmod", ["-R", "a+rX", folder]).Code);
        Assert.Equal(0, Run("chmod", ["755", Path.Combine(folder, "configure-service")]).Code);
        return (int.Parse(entry[2]), int.Parse(entry[3]), entry[5], folder);
    });

    /// <summary>
    /// Returns the exit code and stdout followed by stderr in one string; on timeout (60 s by
    /// default) it kills the whole process tree and fails the test.
    /// </summary>
    static (int Code, string Output) Run(string file, IEnumerable<string> arguments, IDictionary<string, string>? environment = null, int timeout = 60000)
    {
        var start = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var pair in environment ?? new Dictionary<string, string>()) start.Environment[pair.Key] = pair.Value;
        using var process = Process.Start(start)!;
        // Both streams are drained asynchronously before waiting, so a full pipe cannot block the
        // child until the timeout.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(timeout)) { process.Kill(true); Assert.Fail(file + " timed out"); }
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>setpriv arguments that run the program as the test account with a clean environment.</summary>
    static List<string> AsOwner(params string[] extra)
    {
        var (uid, gid, home, folder) = Setup.Value;
        // The runtime this test runs on, for the program's launcher.
        var dotnet = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "../../.."));
        // env -i drops the root environment; extra NAME=value items come before the program path,
        // so env sets them too, and SOLDELIN_LAB=1 allows the laboratory modes.
        return ["--reuid=" + uid, "--regid=" + gid, "--init-groups", "env", "-i", "HOME=" + home, "USER=" + Account, "PATH=/usr/bin:/bin",
            "LANG=C.UTF-8", "DOTNET_ROOT=" + dotnet, "SOLDELIN_LAB=1", .. extra, Path.Combine(folder, "soldelin")];
    }

    /// <summary>
    /// PKEXEC_UID names the account that asked; when it is null it is omitted, and the test below
    /// expects exit code 1 in that case.
    /// </summary>
    static (int Code, string Output) Configure(string argument, string? uid) =>
        Run(Path.Combine(Setup.Value.Folder, "configure-service"), [argument], uid is null ? null : new Dictionary<string, string> { ["PKEXEC_UID"] = uid });

    /// <summary>
    /// Polls /proc for up to about 10 seconds (100 × 100 ms) and reports whether the process is
    /// gone.
    /// </summary>
    static bool Exited(int pid) { for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++) Thread.Sleep(100); return !Directory.Exists("/proc/" + pid); }

    [Fact]
    public void SetupHandsTheProfileLockToTheServiceAndTakesItBackOnFailure()
    {
        var path = Path.Combine(Path.GetTempPath(), "soldelin-profile-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var window = new Profile(path, false);
            window.Dispose();
            // A disposed window profile can still call Lock, which fails while another owner holds
            // the folder; once that owner is disposed, Lock succeeds and shuts out new owners.
            using (new Profile(path, false)) Assert.Throws<IOException>(window.Lock);
            window.Lock();
            Assert.Throws<IOException>(() => new Profile(path, false));
        }
        finally { Directory.Delete(path, true); }
    }

    [Fact]
    public void ConfigureServiceStartsTheOwnersServiceAndStopsIt()
    {
        if (!Possible) return;
        var (uid, _, _, folder) = Setup.Value;
        // Root is refused by the helper and by the service itself.
        Assert.Contains("от имени владельца", Run(Path.Combine(folder, "soldelin"), ["--service"]).Output);
        // Without PKEXEC_UID the helper exits with 1, and uid 0 is rejected as not ordinary.
        Assert.Equal(1, Configure("true", null).Code);
        Assert.Contains("not an ordinary account", Configure("true", "0").Output);
        var log = new FileInfo("/var/log/soldelin-host.log");
        // Only log text appended after this offset is scanned, so older runs in the same log
        // cannot satisfy the wait.
        long offset = log.Exists ? log.Length : 0;
        try
        {
            var result = Configure("true", uid.ToString());
            Assert.True(result.Code == 0, result.Output);
            Assert.StartsWith("uid=" + uid + "\n", File.ReadAllText("/etc/soldelin/owner"));
            var pid = int.Parse(File.ReadAllText("/run/soldelin/host.pid"));
            // In /proc status the first field after "Uid:" is the real uid, which shows that the
            // service runs as the owner rather than as root.
            Assert.Contains(File.ReadAllLines("/proc/" + pid + "/status"), line => line.StartsWith("Uid:\t" + uid + "\t"));
            // Registered with the server stand-in while no window is open.
            string text = "";
            // Waits up to 15 seconds (150 × 100 ms) for the ready status line.
            for (int i = 0; i < 150 && !text.Contains("STATUS Готов"); i++)
            {
                Thread.Sleep(100);
                // FileShare.ReadWrite lets the file be read while the service keeps writing to it.
                using var stream = new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                stream.Position = offset;
                text = new StreamReader(stream).ReadToEnd();
            }
            Assert.Contains("STATUS Готов", text);
            // Turning the service off removes the owner file and ends the process.
            Assert.Equal(0, Configure("false", null).Code);
            Assert.False(File.Exists("/etc/soldelin/owner"));
            Assert.True(Exited(pid));
        }
        finally { Configure("false", null); }
    }

    [Fact]
    public async Task LaboratoryModesRunAsTheOwnerAgainstItsService()
    {
        if (!Possible) return;
        var (uid, gid, home, _) = Setup.Value;
        Process? service = null;
        var recordings = Directory.CreateTempSubdirectory("soldelin-recording").FullName;
        try
        {
            Assert.Equal(0, Configure("true", uid.ToString()).Code);
            // The laboratory service replaces the one configure-service started: it takes its
            // permanent password from the profile.
            var configured = int.Parse(File.ReadAllText("/run/soldelin/host.pid"));
            // The configured service is stopped first so that only the laboratory service started
            // below is registered.
            kill(configured, 15);
            Assert.True(Exited(configured));
            var profile = Path.Combine(home, ".local/share/soldelin");
            var secret = Path.Combine(profile, "laboratory-password.txt");
            // The password is "Lab-" plus 12 hex characters and a newline; mode 600 and the chown
            // below let only the account read it.
            File.WriteAllText(secret, "Lab-" + Guid.NewGuid().ToString("N")[..12] + "\n");
            File.SetUnixFileMode(secret, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // The recordings folder is handed over as well, so the viewer test can write its file
            // there.
            Assert.Equal(0, Run("chown", [uid + ":" + gid, secret, recordings]).Code);

            var start = new ProcessStartInfo("setpriv", AsOwner().Append("--service").Append("--laboratory")) { RedirectStandardOutput = true, UseShellExecute = false };
            service = Process.Start(start)!;
            string id = "";
            var ready = Task.Run(() =>
            {
                for (string? line; (line = service.StandardOutput.ReadLine()) != null;)
                {
                    // The id is the second space-separated token of a HOST or ID line; readiness
                    // needs both that id and the ready status line.
                    if ((line.StartsWith("HOST ") || line.StartsWith("ID ")) && line.Split(' ')[1].Length > 0) id = line.Split(' ')[1];
                    if (line == "STATUS Готов" && id.Length > 0) return true;
                }
                return false;
            });
            // WhenAny returns ready only when it finishes within 30 seconds, and its result must
            // also be true.
            Assert.True(await Task.WhenAny(ready, Task.Delay(30000)) == ready && await ready, "service did not register");

            // The bridge test receives the id the service announced, so it can check that it
            // reached this service.
            var bridge = Run("setpriv", AsOwner("SOLDELIN_LAB_EXPECT_ID=" + id).Append("--bridge-test"));
            Assert.True(bridge.Code == 0, bridge.Output);
            Assert.Contains("PASS closing the owner GUI does not stop the host service", bridge.Output);
            var recording = Path.Combine(recordings, "qa151-recording-" + Guid.NewGuid().ToString("N") + ".webm");
            var viewer = Run("setpriv", AsOwner("SOLDELIN_LAB_RECORDING=" + recording).Append("--viewer-lab-test"));
            Assert.True(viewer.Code == 0, viewer.Output);
            Assert.True(new FileInfo(recording).Length > 0);
            var policy = Run("setpriv", AsOwner().Append("--native-policy-test"));
            Assert.True(policy.Code == 0, policy.Output);
            // The service must survive all three laboratory modes.
            Assert.False(service.HasExited);
        }
        finally
        {
            // SIGTERM first, with a 5-second grace period before a hard kill.
            if (service is { HasExited: false }) { kill(service.Id, 15); if (!service.WaitForExit(5000)) service.Kill(); }
            service?.Dispose();
            Configure("false", null);
            Directory.Delete(recordings, true);
        }
    }
}
