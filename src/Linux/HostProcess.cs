/*
 * Starts the background host for the installed, non-root owner and blocks until SIGTERM or SIGINT.
 * Run first checks the account and the native session-bus setting, fills in missing runtime and
 * bus environment variables, and applies two prctl settings; only then does it open the profile
 * and runtime. Laboratory mode also loads an access password from the profile. Runtime callbacks
 * become STATUS, ID and INCOMING lines on stdout and SESSION lines on stderr. Any exception during
 * setup returns 1 with its message on stderr; a signal returns 0.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SoldeLin.Linux;

/// <summary>Runs the background host service for the current Linux account.</summary>
internal static class HostProcess
{
    /// <summary>Writes transition lines consumed by the unprivileged UI.</summary>
    internal static int Run(bool laboratory)
    {
        try
        {
            var uid = geteuid();
            if (uid == 0)
                throw new InvalidOperationException("Служба РуЭкран должна работать от имени владельца.");
            if (!InstalledOwner.Current.IsCurrentUser)
                throw new InvalidOperationException("Фоновая служба не настроена для этого пользователя. Переустановите РуЭкран.");
            if (RuHostSessionBusLifetime() != 1)
                throw new IOException("Не удалось настроить фоновую работу после выхода из Linux.");
            // Defaults are filled in before any profile, runtime or bridge object exists; for uid
            // 1000 the directory becomes "/run/user/1000".
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")))
                Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", "/run/user/" + uid);
            // Preserve the display session's bus if one was provided. Only use
            // the systemd session bus as a fallback when no user session exists.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")))
                Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS",
                    "unix:path=/run/user/" + uid + "/bus");
            if (!ConsoleCapture.Installed)
                throw new IOException("Служба доступа к экрану не установлена.");
            // Core dumps may include request-bearing heap pages.
            if (prctl(4, 0, 0, 0, 0) != 0 || prctl(38, 1, 0, 0, 0) != 0)
                throw new IOException("Не удалось защитить процесс службы.");
            using var profile = new Profile(null, false);
            using var runtime = new Runtime(profile.Path, false);
            using var stop = new ManualResetEvent(false);
            NetworkPreferences.Load(profile.Path);
            if (laboratory)
            {
                // Both conditions are required: the environment variable must be exactly "1" and
                // the loaded configuration must mark the registration route as laboratory.
                if (Environment.GetEnvironmentVariable("SOLDELIN_LAB") != "1"
                    || !runtime.Config.Routes.Registration.Laboratory)
                    throw new InvalidOperationException("Isolated authority required");
                var secret = Path.Combine(profile.Path, "laboratory-password.txt");
                Profile.RejectLink(secret);
                // Only the group and other read and write bits are tested: mode 0600 passes and
                // 0640 fails.
                if ((File.GetUnixFileMode(secret) & (UnixFileMode.GroupRead
                    | UnixFileMode.GroupWrite | UnixFileMode.OtherRead
                    | UnixFileMode.OtherWrite)) != 0)
                    throw new IOException("Laboratory credential permissions");
                var password = File.ReadAllText(secret).Trim();
                runtime.SetAccess(password, true);
                password = null;
            }
            runtime.Status = value => Console.WriteLine("STATUS " + value);
            runtime.IdChanged = value => Console.WriteLine("ID " + value);
            runtime.Incoming = value => Console.WriteLine("INCOMING " + value);
            runtime.Diagnostic = value =>
                Console.Error.WriteLine("SESSION " + value);
            using var bridge = new HostBridgeServer(runtime, profile.Path);
            // Setting Cancel suppresses the default termination, so WaitOne returns normally and
            // the using declarations dispose the bridge, runtime and profile in reverse order.
            using var termination = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Set();
            });
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context =>
            {
                context.Cancel = true;
                stop.Set();
            });
            // The HOST line is printed only after Start returns, so a reader can treat it as the
            // point where the identity is available.
            runtime.Start();
            Console.WriteLine("HOST " + runtime.Identity.Id);
            stop.WaitOne();
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("РуЭкран: " + error.Message);
            return 1;
        }
    }

    [DllImport("soldelin-portal", EntryPoint = "RuHostSessionBusLifetime")]
    private static extern int RuHostSessionBusLifetime();
    [DllImport("libc")]
    private static extern uint geteuid();

    [DllImport("libc")]
    private static extern int prctl(int option, ulong a, ulong b, ulong c, ulong d);
}
