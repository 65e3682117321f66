using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using SoldeLin.Linux;
using Xunit;

namespace SoldeLin.Tests;

/// <summary>
/// Scene rules of libsoldelin-capture against the capture-service stand-in (stubs/capture-broker),
/// which must run as root; the tests do nothing when not root or without an X display (DISPLAY).
/// </summary>
public class CaptureTests
{
    /// <summary>
    /// The tests check each int result only by its value, and read Generation, Protected, Uid,
    /// Width and Height from the out Scene.
    /// </summary>
    [DllImport("soldelin-capture")] static extern IntPtr RuCaptureOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport("soldelin-capture")] static extern int RuCaptureScene(IntPtr h, out ConsoleCapture.Scene scene);
    [DllImport("soldelin-capture")] static extern int RuCaptureFrameV2(IntPtr h, int display, byte[] nv12, int length, int w, int ht, int allowProtected, int cursor, out ConsoleCapture.Scene scene);
    [DllImport("soldelin-capture")] static extern int RuCaptureInput(IntPtr h, int op, int a, int b, int c, int allowProtected, out ConsoleCapture.Scene scene);
    [DllImport("soldelin-capture")] static extern int RuCaptureTextKey(IntPtr h, int code, int down, int generation, uint uid, int allowProtected, out ConsoleCapture.Scene scene);
    [DllImport("soldelin-capture")] static extern void RuCaptureClose(IntPtr h);
    [DllImport("libc")] static extern uint geteuid();

    /// <summary>
    /// Walks up from the test output folder until it finds the broker source, then compiles the
    /// broker next to the test binaries against the native capture headers and X11/XTest. Lazy runs
    /// this at most once per process, and a failed build fails the first test that needs it.
    /// </summary>
    static readonly Lazy<string> Broker = new(() =>
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/capture-broker/capture-broker.c"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var output = Path.Combine(AppContext.BaseDirectory, "capture-broker");
        using var cc = Process.Start("cc", ["-O2", "-I", Path.Combine(root, "native/soldelin-capture"), "-o", output,
            Path.Combine(root, "stubs/capture-broker/capture-broker.c"), "-lX11", "-lXtst"]);
        cc.WaitForExit();
        Assert.Equal(0, cc.ExitCode);
        return output;
    });

    static bool Possible => geteuid() == 0 && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));

    /// <summary>Starts the stand-in for uid 0 (this process) and runs the body with its folder.</summary>
    static void WithBroker(Action<string> body)
    {
        var folder = Directory.CreateTempSubdirectory("capture").FullName;
        var socket = Path.Combine(folder, "capture.sock");
        using var broker = Process.Start(Broker.Value, ["--socket", socket, "--scene", Path.Combine(folder, "scene"), "--owner", "0"]);
        try
        {
            // Waits up to 100 × 50 ms = 5 s for the socket to appear; if it never does, the body
            // still runs and the open assertion fails.
            for (int i = 0; i < 100 && !File.Exists(socket); i++) Thread.Sleep(50);
            body(folder);
        }
        finally { broker.Kill(); broker.WaitForExit(); Directory.Delete(folder, true); }
    }

    [Fact]
    public void ScenesGateFramesAndInput()
    {
        if (!Possible) return;
        WithBroker(folder =>
        {
            var handle = RuCaptureOpen(Path.Combine(folder, "capture.sock"));
            Assert.NotEqual(IntPtr.Zero, handle);
            try
            {
                Assert.Equal(1, RuCaptureScene(handle, out var scene));
                Assert.Equal((0u, 0u, 0u), (scene.Generation, scene.Protected, scene.Uid));
                int w = (int)scene.Width, h = (int)scene.Height;
                // NV12 size is a full Y plane plus half as many bytes again for chroma, e.g.
                // 1920×1080 gives 2,073,600 + 1,036,800 = 3,110,400.
                var frame = new byte[w * h * 3 / 2];
                Assert.Equal(1, RuCaptureFrameV2(handle, 0, frame, frame.Length, w, h, 0, 1, out _));
                // A width two pixels smaller than the scene gives 2 rather than 1 with the same
                // buffer.
                Assert.Equal(2, RuCaptureFrameV2(handle, 0, frame, frame.Length, w - 2, h, 0, 1, out _));
                foreach (var code in new[] { 99, 116, 142, 143, 205, 99999 })
                {
                    Assert.Equal(0, RuCaptureInput(handle, 4, code, 1, 0, 1, out _));
                    Assert.Equal(0, RuCaptureTextKey(handle, code, 1, 0, 0, 1, out _));
                }
                // The current scene has generation 0 and uid 0, so generation 2 or uid 1 gives 4,
                // uid uint.MaxValue gives 0, and only the matching pair below gives 1.
                Assert.Equal(4, RuCaptureTextKey(handle, 30, 0, 2, 0, 1, out _));
                Assert.Equal(4, RuCaptureTextKey(handle, 30, 0, 0, 1, 1, out _));
                Assert.Equal(0, RuCaptureTextKey(handle, 30, 0, 0, uint.MaxValue, 1, out _));
                Assert.Equal(1, RuCaptureTextKey(handle, 30, 0, 0, 0, 1, out scene));
                Assert.Equal(0u, scene.Generation);

                // After "login" the next frame reports generation 1 and protected, and it gives 3
                // unless allowProtected is 1.
                File.WriteAllText(Path.Combine(folder, "scene"), "login");
                Assert.Equal(3, RuCaptureFrameV2(handle, 0, frame, frame.Length, w, h, 0, 1, out scene));
                Assert.Equal((1u, 1u), (scene.Generation, scene.Protected));
                Assert.Equal(1, RuCaptureFrameV2(handle, 0, frame, frame.Length, w, h, 1, 1, out _));
                Assert.Equal(0, RuCaptureInput(handle, 3, 0, 0, 0, 0, out _));

                File.WriteAllText(Path.Combine(folder, "scene"), "other");
                Assert.Equal(0, RuCaptureInput(handle, 3, 0, 0, 0, 1, out scene));
                // The generation read back after the second rewrite is 3, not 2.
                Assert.Equal(3u, scene.Generation);
                Assert.Equal(1, RuCaptureInput(handle, 5, 0, 0, 0, 0, out _));

                File.WriteAllText(Path.Combine(folder, "scene"), "starting");
                Assert.Equal(4, RuCaptureFrameV2(handle, 0, frame, frame.Length, w, h, 1, 1, out scene));
                Assert.Equal(4u, scene.Generation);
            }
            finally { RuCaptureClose(handle); }
        });
    }

    [Fact]
    public void WrongProtocolVersionIsClosedWithoutAnswer()
    {
        if (!Possible) return;
        WithBroker(folder =>
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Seqpacket, ProtocolType.IP) { ReceiveTimeout = 3000 };
            socket.Connect(new UnixDomainSocketEndPoint(Path.Combine(folder, "capture.sock")));
            // The magic word sits at offset 0, version 999 at offset 4 and 1 at offset 8; Receive
            // returning 0 means the broker closed the socket instead of answering.
            var hello = new byte[32];
            BitConverter.GetBytes(0x31504352u).CopyTo(hello, 0);
            BitConverter.GetBytes(999u).CopyTo(hello, 4);
            BitConverter.GetBytes(1u).CopyTo(hello, 8);
            socket.Send(hello);
            Assert.Equal(0, socket.Receive(new byte[4096]));
        });
    }
}
