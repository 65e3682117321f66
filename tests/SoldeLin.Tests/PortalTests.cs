using System.Diagnostics;
using System.Reflection;
using SoldeLin.Linux;
using Xunit;

namespace SoldeLin.Tests;

/// <summary>
/// libsoldelin-portal in the private session .ci/run starts (SOLDELIN_TEST_SESSION=1): D-Bus,
/// PipeWire, headless sway with background #2080c0, xdg-desktop-portal(-wlr); the tray check adds the
/// stand-in tray host stubs/sni-watcher for a while. Without that session the tests
/// do nothing, so a desktop run never asks for screen access or changes accessibility settings.
/// </summary>
public class PortalTests
{
    static bool Session => Environment.GetEnvironmentVariable("SOLDELIN_TEST_SESSION") == "1";

    [Fact]
    public async Task ScreenCastDeliversNv12FramesUntilStopped()
    {
        if (!Session) return;
        await PortalAccess.Start();
        try
        {
            Assert.True(PortalAccess.Ready);
            PortalAccess.Size(out var w, out var h);
            Assert.True(w >= 16 && h >= 16 && w % 2 == 0 && h % 2 == 0);
            // A static screen may give black until the compositor repaints.
            byte[] frame = PortalAccess.Capture(w, h);
            for (int i = 0; i < 50 && frame[h / 2 * w + w / 2] == 16; i++) { await Task.Delay(100); frame = PortalAccess.Capture(w, h); }
            Assert.Equal(w * h * 3 / 2, frame.Length);
            int uv = w * h + h / 4 * w + w / 2;
            Assert.Equal(new[] { 108, 170, 82 }, new int[] { frame[h / 2 * w + w / 2], frame[uv], frame[uv + 1] });
        }
        finally { PortalAccess.Stop(); }
        Assert.False(PortalAccess.Ready);
        Assert.Throws<InvalidOperationException>(() => PortalAccess.Size(out _, out _));
    }

    [Fact]
    public async Task StopWhileOpeningCancelsStart()
    {
        if (!Session) return;
        var start = PortalAccess.Start();
        PortalAccess.Stop();
        await Assert.ThrowsAsync<OperationCanceledException>(() => start);
        Assert.False(PortalAccess.Ready);
    }

    [Fact]
    public void AccessibilityIsReadAndEnabled()
    {
        if (!Session) return;
        // Starts from "off", set the way a desktop's own settings would.
        Process.Start("gdbus", ["call", "--session", "--dest", "org.a11y.Bus", "--object-path", "/org/a11y/bus", "--method",
            "org.freedesktop.DBus.Properties.Set", "org.a11y.Status", "IsEnabled", "<false>"])!.WaitForExit();
        Assert.False(AccessibleTextInput.Enabled);
        AccessibleTextInput.Enable();
        Assert.True(AccessibleTextInput.Enabled);
    }

    [Fact]
    public void TrayIsOfferedOnlyWhileATrayHostIsOnTheBus()
    {
        if (!Session) return;
        var available = typeof(MainWindow).GetMethod("RuTrayAvailable", BindingFlags.NonPublic | BindingFlags.Static)!;
        int Query() => (int)available.Invoke(null, null)!;
        Assert.Equal(0, Query());
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/sni-watcher/sni-watcher.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        using var watcher = Process.Start("/usr/bin/python3", [Path.Combine(root, "stubs/sni-watcher/sni-watcher.py")])!;
        try
        {
            for (int i = 0; i < 50 && Query() == 0; i++) Thread.Sleep(100);
            Assert.Equal(1, Query());
        }
        finally { watcher.Kill(); watcher.WaitForExit(); }
        for (int i = 0; i < 50 && Query() == 1; i++) Thread.Sleep(100);
        Assert.Equal(0, Query());
    }
}
