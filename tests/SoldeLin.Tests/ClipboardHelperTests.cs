using System.Diagnostics;
using System.Runtime.InteropServices;
using SoldeLin.Client;
using SoldeLin.Linux;
using Xunit;

namespace SoldeLin.Tests;

// The tests change process environment variables, so they run alone.
[CollectionDefinition(nameof(ClipboardHelperTests), DisableParallelization = true)]
[Collection(nameof(ClipboardHelperTests))]
public class ClipboardHelperTests
{
    [DllImport("libc")] private static extern uint geteuid();

    // clipboard-files.py under systemd-run --user: remote bytes are read on demand through the mount.
    // Needs a user session (systemd user manager, /run/user/UID, fuse3, python3-llfuse); root is refused by design.
    [Fact]
    public void ClipboardViewServesRemoteFiles()
    {
        byte[][] data = [[], new byte[300_000], "привет"u8.ToArray()];
        Random.Shared.NextBytes(data[1]);
        var offer = new ClipboardFileOffer { Token = Guid.NewGuid().ToString("N"), Entries = [
            new() { Name = "d", Directory = true }, new() { Name = "d\\a.bin", Size = data[1].Length }, new() { Name = "b.txt", Size = data[2].Length }] };
        bool allowed = true;
        Func<int, long, int, byte[]> read = (index, offset, count) => data[index].Skip((int)offset).Take(count).ToArray();
        if (geteuid() == 0) { Assert.Throws<IOException>(() => new ClipboardFileView(offer, () => allowed, read)); return; }
        string root;
        using (var view = new ClipboardFileView(offer, () => allowed, read))
        {
            Assert.True(view.Ready);
            Assert.Equal(["d", "b.txt"], view.Paths.Select(Path.GetFileName));
            root = Path.GetDirectoryName(Path.GetDirectoryName(view.Paths[0]))!;
            Assert.Equal(data[1], File.ReadAllBytes(Path.Combine(view.Paths[0], "a.bin")));
            // Owner write bits (the mount is read-only), so a file manager's pasted copy stays editable.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(view.Paths[1]));
            allowed = false;
            Assert.Throws<UnauthorizedAccessException>(() => File.ReadAllBytes(view.Paths[1]));
        }
        // Dispose stops the unit; its ExecStopPost cleanup unmounts and removes the view folder.
        for (int i = 0; i < 100 && Directory.Exists(root); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(root));
    }

    // wayland-files.py under wl-paste --watch, on a headless sway (sway refuses root, so root runs it as nobody).
    [Fact]
    public async Task WaylandClipboardReadsFileList()
    {
        var runtime = Directory.CreateTempSubdirectory("soldelin-wayland-");
        File.SetUnixFileMode(runtime.FullName, (UnixFileMode)0x3FF); // 1777: sway may run as nobody
        bool root = geteuid() == 0;
        var start = new ProcessStartInfo(root ? "/usr/bin/setpriv" : "/usr/bin/sway",
            root ? ["--reuid=65534", "--regid=65534", "--clear-groups", "/usr/bin/sway", "-c", "/dev/null"] : ["-c", "/dev/null"]) { RedirectStandardError = true };
        start.Environment["XDG_RUNTIME_DIR"] = runtime.FullName; start.Environment["WLR_BACKENDS"] = "headless";
        start.Environment["WLR_LIBINPUT_NO_DEVICES"] = "1"; start.Environment["WLR_RENDERER"] = "pixman";
        using var sway = Process.Start(start)!;
        sway.BeginErrorReadLine();
        string? saved = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"), session = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
        try
        {
            string? socket = null;
            for (int i = 0; i < 100 && socket == null; i++, Thread.Sleep(50))
                socket = runtime.GetFiles("wayland-*").Select(file => file.FullName).FirstOrDefault(name => !name.EndsWith(".lock"));
            Assert.NotNull(socket);
            var copy = new ProcessStartInfo("/usr/bin/wl-copy") { RedirectStandardInput = true, ArgumentList = { "--type", "text/uri-list" } };
            copy.Environment["WAYLAND_DISPLAY"] = socket;
            using (var process = Process.Start(copy)!) { process.StandardInput.Write("file:///tmp/%D0%9F%20b\r\n# note\r\nfile:///etc/hostname\0"); process.StandardInput.Close(); process.WaitForExit(); }
            Environment.SetEnvironmentVariable("WAYLAND_DISPLAY", socket); Environment.SetEnvironmentVariable("XDG_SESSION_TYPE", "wayland");
            string[]? paths = null;
            for (int i = 0; i < 3 && paths == null; i++) paths = await WaylandFileClipboard.Read();
            // Escaped Cyrillic next to an escaped space, and the trailing NUL that libfm file managers send.
            Assert.Equal(["/tmp/П b", "/etc/hostname"], paths);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WAYLAND_DISPLAY", saved); Environment.SetEnvironmentVariable("XDG_SESSION_TYPE", session);
            sway.Kill(true); sway.WaitForExit();
            try { runtime.Delete(true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
