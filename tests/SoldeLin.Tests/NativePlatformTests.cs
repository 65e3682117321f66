/*
 * Drives the real X display and system files. It covers native desktop capture and input, the
 * annotation overlay, the file clipboard as read back with xclip, and the file boundary on links,
 * FIFOs and pseudo-files. It also covers the installed owner file under /etc/soldelin and CRL
 * checks on a custom chain. Private native entry points are reached by reflection through Native.
 * TestWindow opens its own X connection to read the pointer and key events back.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using SoldeLin.Linux;
using Xunit;

namespace SoldeLin.Tests;

// These tests drive the shared X display (DISPLAY, e.g. Xvfb :99) and write /etc/soldelin/owner,
// so nothing else may run beside them.
[CollectionDefinition("Native platform", DisableParallelization = true)]
public class NativePlatformCollection { }

[Collection("Native platform")]
public class NativePlatformTests
{
    // A red test window, the pointer and keystrokes on it, as seen by a second X client.
    [Fact]
    public void X11DesktopCapturesNv12AndInjectsInput()
    {
        // A 200x200 window at 100,100 filled with red, so screen pixel (200, 200) lies inside it.
        using var x = new TestWindow(100, 100, 200, 200, 0xFF0000);
        using var desktop = new NativeDesktop();
        int w = desktop.Width, h = desktop.Height;
        // Even sides keep the w*h*3/2 frame length and the half-resolution chroma indexing below
        // exact.
        Assert.True(w % 2 == 0 && h % 2 == 0);
        // A move beyond the screen is clamped to the last pixel, which also parks the cursor.
        desktop.Input(Packet(new Wire.Writer().Message(10, new Wire.Writer().Number(1, 0).Signed(2, w + 500).Signed(3, h + 500))));
        Assert.Equal((w - 1, h - 1), x.Pointer());
        var frame = desktop.Capture();
        // One luma byte per pixel followed by interleaved chroma at half resolution.
        Assert.Equal(w * h * 3 / 2, frame.Length);
        // Chroma row 100 (pixel row 200 / 2) starts at w*h + 100*w, and with two bytes per chroma
        // pair, pixel column 200 sits at offset 200.
        int uv = w * h + 200 / 2 * w + 200;
        // Expected luma and the two chroma values for the red fill at that pixel.
        Assert.Equal((82, 90, 240), (frame[200 * w + 200], frame[uv], frame[uv + 1]));

        // Keystrokes go to the focused window, which is the window TestWindow reads key events
        // from.
        x.Focus();
        // Text field 6 types Q and a Cyrillic letter; 0x1000436 is the X Unicode keysym form,
        // 0x1000000 plus the code point 0x436.
        desktop.Input(Packet(new Wire.Writer().Message(15, new Wire.Writer().Text(6, "Qж"))));
        // Scan code 30 (evdev KEY_A) with field 2 set: a full press.
        desktop.Input(Packet(new Wire.Writer().Message(15, new Wire.Writer().Number(4, 30).Number(9, 1).Number(2, 1))));
        // Keys(3) waits up to 5 seconds for three key presses.
        Assert.Equal(new ulong[] { 'Q', 0x1000436, 'a' }, x.Keys(3));
    }

    [Fact]
    public void AnnotationOverlayDrawsCrimsonOutline()
    {
        using var desktop = new NativeDesktop();
        int w = desktop.Width, h = desktop.Height;
        var overlay = typeof(AnnotationOverlays);
        // RuAnnotationOpen is a private static native entry, found by name through Native.
        var open = Native(overlay, "RuAnnotationOpen");
        nint handle = (nint)open.Invoke(null, null)!;
        Assert.NotEqual(nint.Zero, handle);
        try
        {
            // Normalized 0..65535 over the monitor: pixel = v * size / 65535.
            int result = (int)Native(overlay, "RuAnnotationShow").Invoke(null,
                new object[] { handle, 0, 0, w, h, 1, 16384, 16384, 49151, 49151 })!;
            Assert.Equal(1, result);
            // Short pauses give the overlay time to appear and to disappear before each capture.
            Thread.Sleep(200);
            // For h = 1080, top = 16384 * 1080 / 65535 = 270, the outline's top edge; middle is
            // the horizontal centre.
            int top = (int)(16384L * h / 65535), middle = w / 2;
            var frame = desktop.Capture();
            // Crimson #DC143C has luma 89; the inside stays untouched (not crimson).
            Assert.Equal(89, frame[top * w + middle]);
            // The screen centre lies inside the outline.
            Assert.NotEqual(89, frame[(h / 2) * w + middle]);
            Native(overlay, "RuAnnotationHide").Invoke(null, new object[] { handle });
            Thread.Sleep(200);
            // After hide, the top edge no longer shows crimson luma.
            Assert.NotEqual(89, desktop.Capture()[top * w + middle]);
        }
        finally { Native(overlay, "RuAnnotationClose").Invoke(null, new object[] { handle }); }
    }

    /// <summary>
    /// Counts how many times the native side asked for the URI list.
    /// </summary>
    static int listings;
    /// <summary>
    /// Fits the private ReadUris delegate: copies the fixed URI list into the native buffer and
    /// returns its byte count.
    /// </summary>
    static int Listing(IntPtr state, IntPtr buffer, int capacity)
    {
        Interlocked.Increment(ref listings);
        var bytes = "file:///tmp/a%20b.txt\r\nfile:///tmp/c.txt\r\n"u8.ToArray();
        Marshal.Copy(bytes, 0, buffer, bytes.Length);
        return bytes.Length;
    }

    // The file clipboard as another X client (xclip) reads it, and a foreign owner moving the stamp.
    [Fact]
    public void FileClipboardServesUriListsAndTracksOwner()
    {
        var type = typeof(ClipboardFilesManager);
        // Binds the static Listing method to the private nested ReadUris delegate type that the
        // native open expects.
        var callback = Delegate.CreateDelegate(type.GetNestedType("ReadUris", BindingFlags.NonPublic)!,
            typeof(NativePlatformTests).GetMethod(nameof(Listing), BindingFlags.NonPublic | BindingFlags.Static)!);
        // Listing ignores its state argument, so none is passed.
        nint handle = (nint)Native(type, "RuFileClipboardOpen").Invoke(null, new object[] { callback, IntPtr.Zero })!;
        Assert.NotEqual(nint.Zero, handle);
        int Call(string name) => (int)Native(type, name).Invoke(null, new object[] { handle })!;
        ulong Stamp() => (ulong)Native(type, "RuFileClipboardStamp").Invoke(null, new object[] { handle })!;
        try
        {
            Assert.Equal(1, Call("RuFileClipboardOffer"));
            Assert.Equal(1, Call("RuFileClipboardOwns"));
            // xclip reads the offered list unchanged as text/uri-list.
            Assert.Equal("file:///tmp/a%20b.txt\r\nfile:///tmp/c.txt\r\n", Xclip("-selection clipboard -t text/uri-list -o"));
            // The other target gives a 'copy' line followed by the URIs, separated by newlines
            // with none at the end.
            Assert.Equal("copy\nfile:///tmp/a%20b.txt\nfile:///tmp/c.txt", Xclip("-selection clipboard -t x-special/gnome-copied-files -o"));
            Assert.Contains("text/uri-list", Xclip("-selection clipboard -t TARGETS -o"));
            // The two content reads called Listing twice; the TARGETS query did not call it.
            Assert.Equal(2, listings);

            // Stamp taken before another client takes the selection; it must differ once ownership
            // is lost.
            ulong before = Stamp();
            Xclip("-selection clipboard -i", "foreign");
            // Loss of ownership shows up asynchronously, so Owns is polled for up to 5 seconds.
            var until = DateTime.UtcNow.AddSeconds(5);
            while (Call("RuFileClipboardOwns") != 0 && DateTime.UtcNow < until) Thread.Sleep(50);
            Assert.Equal(0, Call("RuFileClipboardOwns"));
            Assert.NotEqual(before, Stamp());
            // Taking it back ends the background xclip.
            Assert.Equal(1, Call("RuFileClipboardOffer"));
            // Clear gives up ownership, so Owns reads 0 straight after.
            Native(type, "RuFileClipboardClear").Invoke(null, new object[] { handle });
            Assert.Equal(0, Call("RuFileClipboardOwns"));
        }
        finally { Native(type, "RuFileClipboardClose").Invoke(null, new object[] { handle }); }
        // Keeps the delegate reachable until the native handle is closed, so the callback stays
        // valid while native code may call it.
        GC.KeepAlive(callback);
    }

    [Fact]
    public void FileBoundaryRefusesLinksSpecialAndPseudoFiles()
    {
        var root = Directory.CreateTempSubdirectory("soldelin-files-").FullName;
        try
        {
            string file = Path.Combine(root, "a.txt"), fifo = Path.Combine(root, "fifo");
            File.WriteAllText(file, "data");
            // A directory link back to root and a file link to a.txt, both placed inside the
            // shared root.
            Directory.CreateSymbolicLink(Path.Combine(root, "link"), root);
            File.CreateSymbolicLink(Path.Combine(root, "flink"), file);
            Process.Start("mkfifo", fifo)!.WaitForExit();

            var shared = new SharedFiles(root);
            // With the second argument true, a path under root whose folders do not exist yet
            // resolves to itself.
            Assert.Equal(Path.Combine(root, "new", "deeper"), shared.Resolve(Path.Combine(root, "new", "deeper"), true));
            using (var reader = new StreamReader(LinuxFileBoundary.OpenRead(file))) Assert.Equal("data", reader.ReadToEnd());
            // Paths through the directory link are refused, both to an existing file and, with
            // true, to a missing one.
            Assert.Throws<IOException>(() => LinuxFileBoundary.Require(Path.Combine(root, "link", "a.txt"), false));
            Assert.Throws<IOException>(() => LinuxFileBoundary.Require(Path.Combine(root, "link", "missing"), true));
            Assert.Throws<IOException>(() => LinuxFileBoundary.OpenRead(Path.Combine(root, "flink")));
            // Neither listed nor opened, and the open must not wait for a writer.
            Assert.False(LinuxFileBoundary.Visible(fifo));
            Assert.Throws<IOException>(() => LinuxFileBoundary.OpenRead(fifo));
            // A directory cannot be opened for reading as a file.
            Assert.Throws<IOException>(() => LinuxFileBoundary.OpenRead(root));

            // The filesystem root counts as visible, while the device, proc and sys paths below do
            // not.
            Assert.True(LinuxFileBoundary.Visible("/"));
            foreach (var path in new[] { "/dev/null", $"/proc/{Environment.ProcessId}/status", "/sys/kernel" })
                Assert.False(LinuxFileBoundary.Visible(path), path);
            // Even with / as the shared root, paths under /sys are refused.
            Assert.Throws<IOException>(() => new SharedFiles("/").Resolve("/sys/kernel"));
        }
        finally { Directory.Delete(root, true); }
    }

    // Needs root: the real file is written, then the previous state is restored.
    [Fact]
    public void InstalledOwnerIsReadFromRootOwnedFile()
    {
        // Both the folder and the file are put back in finally, whether they existed before or
        // not.
        const string folder = "/etc/soldelin", path = "/etc/soldelin/owner";
        bool hadFolder = Directory.Exists(folder);
        // Previous contents are kept so they can be written back.
        byte[]? saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
        // Mode 0644 for the file; the folder adds execute for all, giving 0755.
        const UnixFileMode mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
        try
        {
            if (!hadFolder) Directory.CreateDirectory(folder, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            // Three key=value lines, each read into one property of Current.
            File.WriteAllText(path, "uid=4242\nprofile=/var/lib/soldelin-test/profile\nsocket=/run/soldelin-test/host.sock\n");
            File.SetUnixFileMode(path, mode);
            // ReloadAfterSetup follows each change so that Current reads the file again.
            InstalledOwner.ReloadAfterSetup();
            var owner = InstalledOwner.Current;
            Assert.Equal((4242u, "/var/lib/soldelin-test/profile", "/run/soldelin-test/host.sock"),
                (owner.Uid, owner.ProfilePath, owner.SocketPath));
            // Uid 4242 is not the user running this test.
            Assert.False(owner.IsCurrentUser);

            // Once the owner file is group-writable, reading Current throws IOException.
            File.SetUnixFileMode(path, mode | UnixFileMode.GroupWrite);
            InstalledOwner.ReloadAfterSetup();
            Assert.Throws<IOException>(() => InstalledOwner.Current);

            // Without the file, Current falls back to Uid 0.
            File.Delete(path);
            InstalledOwner.ReloadAfterSetup();
            Assert.Equal(0u, InstalledOwner.Current.Uid);

            // Uid 1000 counts as an ordinary desktop user; 0 and uint.MaxValue do not.
            Assert.True(DesktopUser.IsOrdinary(1000));
            Assert.False(DesktopUser.IsOrdinary(0));
            Assert.False(DesktopUser.IsOrdinary(uint.MaxValue));
        }
        finally
        {
            // Restores the previous contents with mode 0644, or removes a file this test created.
            if (saved is not null) { File.WriteAllBytes(path, saved); File.SetUnixFileMode(path, mode); }
            else if (File.Exists(path)) File.Delete(path);
            // The folder is removed only if this test created it.
            if (!hadFolder && Directory.Exists(folder)) Directory.Delete(folder);
            // Reloads so later readers see the restored state.
            InstalledOwner.ReloadAfterSetup();
        }
    }

    [Fact]
    public void RevocationNeedsCurrentSignedCrlWithoutTheLeaf()
    {
        var now = DateTimeOffset.UtcNow;
        // Self-signed authority allowed to sign certificates and CRLs, valid from yesterday for 30
        // days; called with two keys to get the same name under different keys.
        X509Certificate2 Authority(ECDsa key)
        {
            var request = new CertificateRequest("CN=SoldeLin Test CA", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            return request.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
        }
        using ECDsa caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256), otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256),
                    leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var ca = Authority(caKey);
        using var impostor = Authority(otherKey);
        byte[] serial = [0x12, 0x34, 0x56];
        // The leaf carries serial, which is the entry the revoking CRL lists.
        using var leaf = new CertificateRequest("CN=leaf", leafKey, HashAlgorithmName.SHA256)
            .Create(ca, now.AddDays(-1), now.AddDays(10), serial);
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        // The chain is built without its own revocation check, leaving revocation to Validate and
        // the CRLs it is given.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(leaf));
        byte[] Crl(X509Certificate2 issuer, bool revoke, int days)
        {
            var builder = new CertificateRevocationListBuilder();
            if (revoke) builder.AddEntry(serial);
            // days sets nextUpdate and thisUpdate is seven days earlier, so days = 7 gives a list
            // valid now, and days = -1 one that ran out yesterday.
            return builder.Build(issuer, 1, now.AddDays(days), HashAlgorithmName.SHA256, thisUpdate: now.AddDays(days - 7));
        }
        // Validate gets the leaf, its built chain, no TLS policy errors and the candidate CRLs.
        bool Valid(params byte[][] lists) => PublicRevocationMirror.Validate(leaf, chain, SslPolicyErrors.None, lists);

        Assert.True(Valid(Crl(ca, false, 7)));
        Assert.False(Valid(Crl(ca, true, 7)));
        Assert.False(Valid(Crl(ca, false, -1)));           // expired
        Assert.False(Valid(Crl(impostor, false, 7)));      // same name, other key
    }

    /// <summary>
    /// Finds a private static method; native entry points are reached through it.
    /// </summary>
    static MethodInfo Native(Type type, string name) =>
        type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    static Wire.Reader Packet(Wire.Writer writer) => new(writer.ToArray());

    /// <summary>
    /// Runs xclip; with input it writes the input to stdin and closes it, otherwise it returns
    /// stdout.
    /// </summary>
    static string Xclip(string arguments, string? input = null)
    {
        var start = new ProcessStartInfo("xclip", arguments)
            { RedirectStandardOutput = input is null, RedirectStandardInput = input is not null, UseShellExecute = false };
        using var process = Process.Start(start)!;
        if (input is not null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
        // xclip -i forks a background owner; only the foreground process is awaited.
        var output = input is null ? process.StandardOutput.ReadToEnd() : "";
        // Allows xclip 10 seconds to exit.
        Assert.True(process.WaitForExit(10000));
        return output;
    }

    /// <summary>A plain X window of one colour on DISPLAY, read back as an independent X client.</summary>
    sealed class TestWindow : IDisposable
    {
        const string X11 = "libX11.so.6";
        [DllImport(X11)] static extern IntPtr XOpenDisplay(string? name);
        [DllImport(X11)] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(X11)] static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint w, uint h,
                                                                 uint border, ulong borderPixel, ulong background);
        [DllImport(X11)] static extern int XMapRaised(IntPtr display, IntPtr window);
        [DllImport(X11)] static extern int XSelectInput(IntPtr display, IntPtr window, long mask);
        [DllImport(X11)] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revert, IntPtr time);
        [DllImport(X11)] static extern int XSync(IntPtr display, int discard);
        [DllImport(X11)] static extern int XPending(IntPtr display);
        [DllImport(X11)] static extern int XNextEvent(IntPtr display, byte[] e);
        [DllImport(X11)] static extern int XRefreshKeyboardMapping(byte[] e);
        [DllImport(X11)] static extern IntPtr XLookupKeysym(byte[] e, int index);
        [DllImport(X11)] static extern int XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child,
                                                         out int rootX, out int rootY, out int x, out int y, out uint mask);
        [DllImport(X11)] static extern int XCloseDisplay(IntPtr display);
        readonly IntPtr display, window;

        internal TestWindow(int x, int y, int w, int h, ulong colour)
        {
            // A separate X connection to DISPLAY, independent of NativeDesktop's.
            display = XOpenDisplay(null);
            Assert.True(display != IntPtr.Zero, "DISPLAY must name a running X server");
            window = XCreateSimpleWindow(display, XDefaultRootWindow(display), x, y, (uint)w, (uint)h, 0, 0, colour);
            // Only key press events are selected, which are all that Keys reads.
            XSelectInput(display, window, 1 /* KeyPressMask */);
            XMapRaised(display, window);
            XSync(display, 0);
            // XSync flushes the requests, and the pause gives the window time to be mapped before
            // anything is captured.
            Thread.Sleep(200);
        }

        /// <summary>
        /// 2 is RevertToParent and IntPtr.Zero is CurrentTime.
        /// </summary>
        internal void Focus() { XSetInputFocus(display, window, 2, IntPtr.Zero); XSync(display, 0); }

        internal (int, int) Pointer()
        {
            XSync(display, 0);
            // Pointer position relative to the root window.
            XQueryPointer(display, XDefaultRootWindow(display), out _, out _, out int x, out int y, out _, out _, out _);
            return (x, y);
        }

        /// <summary>Keysyms of the next key presses, Shift level applied (XKeyEvent.state at byte 80).</summary>
        internal ulong[] Keys(int count)
        {
            var keys = new List<ulong>();
            // 192 bytes holds an XEvent on 64-bit systems.
            var e = new byte[192];
            var until = DateTime.UtcNow.AddSeconds(5);
            while (keys.Count < count && DateTime.UtcNow < until)
            {
                if (XPending(display) == 0) { Thread.Sleep(20); continue; }
                XNextEvent(display, e);
                int type = BitConverter.ToInt32(e, 0);
                // MappingNotify refreshes this client's keyboard mapping so later lookups use the
                // current layout.
                if (type == 34 /* MappingNotify */) XRefreshKeyboardMapping(e);
                if (type != 2 /* KeyPress */) continue;
                // Bit 0 of state is ShiftMask, which selects keysym index 1, the shifted level.
                ulong sym = (ulong)XLookupKeysym(e, (int)(BitConverter.ToUInt32(e, 80) & 1));
                // 0xFFE1 and 0xFFE2 are the left and right Shift keysyms, skipped so that only
                // typed characters count.
                if (sym is not (0xFFE1 or 0xFFE2)) keys.Add(sym);
            }
            // Returns fewer than count entries if the 5 seconds run out.
            return keys.ToArray();
        }

        public void Dispose() => XCloseDisplay(display);
    }
}
