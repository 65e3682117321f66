/*
 * Covers startup behaviour that needs no special session: argument refusal in Program.Main, the
 * Profile lock and its folder checks, where the default profile and clipboard cache land,
 * DesktopAnnotation encoding and its validation, and the built-in self-test. Several tests change
 * environment variables, so they depend on the attribute below to run one after another.
 */
using SoldeLin.Compatibility;
using SoldeLin.Linux;
using Xunit;

// The program keeps process-wide state (the ProtectedData folder, proxy options), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldeLin.Tests;

public class StartTests
{
    [Fact]
    public void MainRefusesUnknownArgumentsAndLabModesOutsideTheLaboratory()
    {
        // Unknown arguments exit with 2; a laboratory mode without SOLDELIN_LAB exits with 1, and
        // the variable is cleared first because other tests set it.
        Assert.Equal(2, Program.Main(new[] { "--no-such-mode" }));
        Environment.SetEnvironmentVariable("SOLDELIN_LAB", null);
        Assert.Equal(1, Program.Main(new[] { "--identity-lab-test" }));
    }

    [Fact]
    public void ProfileRefusesASecondOwnerButAdmitsAnAttachedWindow()
    {
        var path = Path.Combine(Path.GetTempPath(), "soldelin-profile-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var owner = new Profile(path, false))
            {
                // A second owner is refused while the first holds the folder, but an attached
                // profile (true) is admitted alongside it.
                Assert.Throws<IOException>(() => new Profile(path, false));
                using (new Profile(path, true)) { }
                // The profile folder is owner-only, mode 700.
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(owner.Path));
            }
            // After the owner is disposed, a new owner gets the lock.
            using (new Profile(path, false)) { }
            var link = path + "-link";
            Directory.CreateSymbolicLink(link, path);
            // Opening the profile through a symbolic link is refused even though the link points
            // at a valid profile.
            Assert.Throws<IOException>(() => new Profile(link, false));
            Directory.Delete(link);
        }
        finally { Directory.Delete(path, true); }
    }

    // A new account has no ~/.local/share yet: the profile and the clipboard cache still land there, not in the current folder.
    [Fact]
    public void ProfileAndClipboardCacheAreCreatedUnderAFreshHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "soldelin-home-" + Guid.NewGuid().ToString("N"));
        // Both values are restored in finally so later tests see the original environment.
        string? oldHome = Environment.GetEnvironmentVariable("HOME"), oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Directory.CreateDirectory(home);
        try
        {
            Environment.SetEnvironmentVariable("HOME", home);
            // With XDG_DATA_HOME cleared, Default falls back to HOME/.local/share/soldelin.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Assert.Equal(Path.Combine(home, ".local", "share", "soldelin"), Profile.Default);
            // Removing .local shows that ClipboardCache creates its missing parent folders itself.
            Directory.Delete(Path.Combine(home, ".local"), true);
            using (new SoldeLin.Client.ClipboardCache()) { }
            Assert.True(Directory.Exists(Path.Combine(home, ".local", "share", "soldelin", "clipboard-cache")));
        }
        finally { Environment.SetEnvironmentVariable("HOME", oldHome); Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData); Directory.Delete(home, true); }
    }

    [Fact]
    public void AnnotationsRoundTripAndRejectBadGeometry()
    {
        // 900 lies beyond the height of 800; the check below expects Pixel to give back 800, so
        // out-of-range values come back at the edge, while 200 of 1280 round-trips exactly.
        int x = DesktopAnnotation.Normalize(200, 1280), y = DesktopAnnotation.Normalize(900, 800);
        var mark = DesktopAnnotation.Parse(new DesktopAnnotation(AnnotationKind.Point, 1, 1280, 800, x, y, x, y).Encode());
        Assert.Equal((AnnotationKind.Point, 1, 1280, 800, x, y), (mark.Kind, mark.Monitor, mark.Width, mark.Height, mark.X2, mark.Y2));
        Assert.Equal(200, DesktopAnnotation.Pixel(mark.X1, 1280), 0);
        Assert.Equal(800, DesktopAnnotation.Pixel(mark.Y1, 800), 0);
        Assert.Equal(AnnotationKind.Clear, DesktopAnnotation.Parse(new DesktopAnnotation(AnnotationKind.Clear, 0, 0, 0, 0, 0, 0, 0).Encode()).Kind);
        // A rectangle with no width (x1 equals x2) is refused, and so is a screen width of 0.
        Assert.Throws<InvalidDataException>(() => new DesktopAnnotation(AnnotationKind.Rectangle, 0, 1280, 800, 10, 10, 10, 20));
        Assert.Throws<InvalidDataException>(() => new DesktopAnnotation(AnnotationKind.Point, 0, 0, 800, 10, 10, 10, 10));
        // A hand-built message with field 1 set to 3 is refused; the next one repeats field 1 with
        // value 2 and is refused because of the duplicate.
        Assert.Throws<InvalidDataException>(() => DesktopAnnotation.Parse(new Wire.Writer().Number(1, 3).Number(2, 0).Number(3, 1).Number(4, 1).Number(5, 0).Number(6, 0).Number(7, 0).Number(8, 0).ToArray()));
        var duplicated = new Wire.Writer().Number(1, 2).Number(1, 2).Number(2, 0).Number(3, 1).Number(4, 1).Number(5, 0).Number(6, 0).Number(7, 0).Number(8, 0).ToArray();
        Assert.Throws<InvalidDataException>(() => DesktopAnnotation.Parse(duplicated));
    }

    // The built-in self-test: crypto, wire, profile, proxy, presence, connections, media, files and
    // the X11 capture (SOLDELIN_LAB=1 with a display).
    [Fact]
    public void SelfTestPasses()
    {
        // SOLDELIN_LAB is set only when a display exists, which adds the X11 capture check; it is
        // cleared afterwards so other tests see it unset.
        Environment.SetEnvironmentVariable("SOLDELIN_LAB", Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } ? "1" : null);
        try { Assert.Equal(0, Program.Main(new[] { "--selftest" })); }
        finally { Environment.SetEnvironmentVariable("SOLDELIN_LAB", null); }
    }
}
