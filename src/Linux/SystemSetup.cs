using System.ComponentModel;
using System.Diagnostics;

namespace SoldeLin.Linux;

/// <summary>
/// Sets up (true) or removes (false) the background host service through the installed helper,
/// run as root by pkexec with no shell. The helper's exit code is returned; 0 is success and 127
/// means pkexec could not be started.
/// </summary>
static class SystemSetup
{
    internal const string Helper = "/usr/lib/soldelin/configure-service";
    internal static int Run(bool enable)
    {
        var start = new ProcessStartInfo("pkexec") { UseShellExecute = false };
        start.ArgumentList.Add(Helper);
        start.ArgumentList.Add(enable ? "true" : "false");
        try { using var process = Process.Start(start)!; process.WaitForExit(); return process.ExitCode; }
        catch (Win32Exception) { return 127; }
    }
}

/// <summary>Opens the window minimized at login through the desktop's autostart folder.</summary>
static class Autostart
{
    static string Entry => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config && Path.IsPathFullyQualified(config)
        ? config : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "autostart", "soldelin.desktop");
    internal static bool Enabled => File.Exists(Entry) && !File.ReadAllLines(Entry).Any(line => line.Trim() == "Hidden=true");
    internal static void Set(bool enabled)
    {
        Profile.RejectLink(Entry);
        if (!enabled) { File.Delete(Entry); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(Entry)!);
        // Exec quotes the path by the desktop-entry rules, so spaces and quotes survive.
        var program = "\"" + (Environment.ProcessPath ?? "soldelin").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$") + "\"";
        File.WriteAllText(Entry, "[Desktop Entry]\nType=Application\nName=SoldeLin\nExec=" + program + " --minimized\nX-GNOME-Autostart-enabled=true\n");
    }
}
