/*
 * Runs live probes against the root capture broker, and only inside an isolated lab setup. It
 * returns 0 when every probe behaves as expected, or 1 after printing a "NATIVE POLICY FAILED"
 * line. The native client first checks that listed key codes are refused. It then checks that
 * text-key calls with a wrong or out-of-range scene, UID or state are refused, and that a proper
 * key release is accepted. Finally, a raw socket sends an unknown protocol version and expects the
 * broker to close without answering.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SoldeLin.Linux;

internal static class NativePolicyTest
{
    [DllImport("soldelin-capture")] static extern IntPtr RuCaptureOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport("soldelin-capture")] static extern int RuCaptureInput(IntPtr handle,
        int operation, int a, int b, int c, int allowProtected, out ConsoleCapture.Scene scene);
    [DllImport("soldelin-capture", EntryPoint = "RuCaptureTextKey")]
    static extern int RuCaptureTextKey(IntPtr handle, int code, int down, int expectedScene,
        uint expectedUid, int allowProtected, out ConsoleCapture.Scene scene);
    [DllImport("soldelin-capture")] static extern void RuCaptureClose(IntPtr handle);

    internal static int Run()
    {
        try
        {
            // Both the SOLDELIN_LAB variable and the configuration's Laboratory flag must be set,
            // or the test refuses to run.
            if (Environment.GetEnvironmentVariable("SOLDELIN_LAB") != "1" ||
                !ConnectionConfig.Load().Routes.Registration.Laboratory)
                throw new InvalidOperationException("Owned isolated fixture required");
            var before = ConsoleCapture.CurrentScene();
            // The generation must be 0 at the start, and the later release check compares against
            // this same snapshot's UID and generation.
            if (before.Generation != 0)
                throw new InvalidOperationException("Unlock the owned QA session before this check");
            var handle = RuCaptureOpen("/run/soldelin-capture/capture.sock");
            if (handle == IntPtr.Zero)
                throw new Exception("Privileged peer authentication");
            try
            {
                // Every code in this list must get 0 from operation 4, and again further down from
                // the bound text path.
                int[] denied = [99, 116, 142, 143, 205, 99999];
                foreach (var code in denied)
                    if (RuCaptureInput(handle, 4, code, 1, 0, 1, out _) != 0)
                        throw new Exception("Privileged system key accepted: " + code);
                // Operation 5 with zero arguments must still return 1 after the refused inputs.
                if (RuCaptureInput(handle, 5, 0, 0, 0, 0, out _) != 1)
                    throw new Exception("Release after rejected input");
                // After the handle, the arguments are the key code, down state, expected scene,
                // expected UID and protected flag. A mismatched scene or UID must return 4, which
                // is distinct from the 0 given for invalid values.
                if (RuCaptureTextKey(handle, 30, 1, 2, before.Uid, 1, out _) != 4)
                    throw new Exception("Wrong starting text scene was accepted");
                if (RuCaptureTextKey(handle, 30, 1, 0, before.Uid + 1, 1, out _) != 4)
                    throw new Exception("Wrong starting text UID was accepted");
                // Scene 3, UID uint.MaxValue and down state 2 must each be refused with 0.
                if (RuCaptureTextKey(handle, 30, 1, 3, before.Uid, 1, out _) != 0 ||
                    RuCaptureTextKey(handle, 30, 1, 0, uint.MaxValue, 1, out _) != 0 ||
                    RuCaptureTextKey(handle, 30, 2, 0, before.Uid, 1, out _) != 0)
                    throw new Exception("Bound text metadata bounds were accepted");
                foreach (var code in denied)
                    if (RuCaptureTextKey(handle, code, 1, 0, before.Uid, 1, out _) != 0)
                        throw new Exception("Unsafe bound text key was accepted");
                // Code 30 with down 0 is a release and must return 1, with the reported scene
                // still showing the same UID and generation 0.
                if (RuCaptureTextKey(handle, 30, 0, 0, before.Uid, 1, out var released) != 1 ||
                    released.Uid != before.Uid || released.Generation != 0)
                    throw new Exception("Valid owner-scoped key release failed");
                if (RuCaptureInput(handle, 5, 0, 0, 0, 0, out _) != 1)
                    throw new Exception("Release after bound text checks");
            }
            finally { RuCaptureClose(handle); }
            Console.WriteLine("PASS power, suspend and kernel SysRq keys denied by the real root broker");
            Console.WriteLine("PASS bound text rejects wrong scene, wrong UID, invalid metadata and unsafe keys; valid owner-only key release accepted without editing");
            using var socket = new Socket(AddressFamily.Unix, SocketType.Seqpacket, ProtocolType.IP);
            socket.ReceiveTimeout = 3000;
            socket.Connect(new UnixDomainSocketEndPoint("/run/soldelin-capture/capture.sock"));
            var hello = new byte[32];
            // The 32-byte hello carries a header word, version 999 and the value 1, each written
            // in host byte order, with the remaining bytes left zero.
            Array.Copy(BitConverter.GetBytes(0x31504352u), 0, hello, 0, 4);
            Array.Copy(BitConverter.GetBytes(999u), 0, hello, 4, 4);
            Array.Copy(BitConverter.GetBytes(1u), 0, hello, 8, 4);
            socket.Send(hello);
            try
            {
                // The test passes if the peer closes (0 bytes) or resets. Any data fails it, and
                // so does a timeout after the 3000 ms limit, because its SocketException does not
                // match the filter.
                if (socket.Receive(new byte[4096]) != 0)
                    throw new Exception("Invalid native protocol version accepted");
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset) { }
            Console.WriteLine("PASS wrong local protocol version closes without a response or framebuffer");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("NATIVE POLICY FAILED " + exception.Message);
            return 1;
        }
    }
}
