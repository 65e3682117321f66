/*
 * Exercises the remote-desktop stack end to end and checks the pieces that turn input into wire
 * data. The integration run registers a host, waits until it is ready, then connects a viewer to
 * that same identity. The host streams encoded frames, and the run confirms owner consent, a
 * decoded image, pointer input and clipboard delivery, in that order. Keyboard helpers turn a
 * desktop physical key into a set 1 scancode and that scancode into a Linux evdev code, with
 * self-checks over both steps. Package update text is built only from a fixed set of known package
 * managers.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using QRCoder;
using System.Runtime.Loader;
using System.Threading;
using SoldeLin.Compatibility;
using static SoldeLin.Compatibility.Wire;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;


namespace SoldeLin.Linux;

public static class IntegrationTest
{
    /// <summary>
    /// Blocks on three wait handles in sequence and returns 0 only when every stage passes. Any
    /// deadline miss, or any fault reported by the host, viewer or capture thread, ends the run
    /// with an exception.
    /// </summary>
    public static int Run()
    {
        if (Environment.GetEnvironmentVariable("SOLDELIN_LAB") != "1") throw new InvalidOperationException("Isolated laboratory required");
        var config = ConnectionConfig.Load();
        if (!config.Routes.Registration.Laboratory) throw new InvalidOperationException("Production registration prohibited by integration test");
        using var identity = DeviceIdentity.CreateForTest("735601130");
        using var host = new HostRegistration(identity, config.Routes, config.Root);
        using var ready = new ManualResetEvent(false);
        using var frame = new ManualResetEvent(false);
        using var input = new ManualResetEvent(false);
        using var clipboard = new ManualResetEvent(false);
        // This is assigned only inside the invitation handler. If no invitation ever arrives it
        // stays null, which is why teardown uses session?.Dispose().
        HostDesktopSession session = null!;
        Exception? failure = null;
        bool consented = false, finishing = false;
        // The main thread waits on this event before it creates the viewer, so the viewer only
        // connects to a host that is already registered.
        host.StateChanged += value => { if (value == RegistrationState.Ready) ready.Set(); };
        host.Invitation += invitation =>
        {
            var desktop = new NativeDesktop();
            var info = new DesktopInfo("laboratory", "isolated-x11", "Linux", [new DesktopMonitor(0, 0, desktop.Width, desktop.Height, true)]);
            var decision = new Func<string, Task<AccessDecision>>(_ =>
            {
                consented = true;
                return Task.FromResult(new AccessDecision(true, true, false, true, false, false, null));
            });
            session = new HostDesktopSession(identity, config.Routes, config.Root, invitation, info, "lab-safe-password".ToCharArray(), decision, Runtime.Capabilities);
            session.Input += packet => { desktop.Input(packet); input.Set(); };
            session.Clipboard += packet => { if (Encoding.UTF8.GetString(packet.Data) == "clipboard-laboratory") clipboard.Set(); };
            session.Faulted += ex => { if (!finishing) { Console.Error.WriteLine("HOST " + ex); failure = ex; frame.Set(); } };
            // Capture runs on its own background thread so the Connected callback returns at once.
            // The thread always disposes the native desktop when it ends.
            session.Connected += () => new Thread(() =>
            {
                try
                {
                    // The codec the viewer requested is applied before the encoder is built,
                    // because the encoder is created with SelectedCodec.
                    session.SetCaptureCodec(session.RequestedCodec);
                    using var encoder = new VideoCodec(true, desktop.Width, desktop.Height, 20, session.SelectedCodec, 65, 1400);
                    // At most 40 frames go out, one every 50 ms, so about two seconds of video.
                    // The loop also stops early once the session is no longer active.
                    for (int i = 0; i < 40 && session.Active; i++)
                    {
                        byte[] memory = session.Capture(desktop.Capture);
                        // The timestamp i*50 follows the 50 ms sleep: frame 3 gets 150. The inner
                        // while then drains every packet the encoder has ready before the next
                        // capture.
                        encoder.Input(memory, i * 50);
                        while ((memory = encoder.Output(out long pts, out bool key)) != null) session.SendVideo(session.SelectedCodec, memory, (ulong)pts, key);
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex) { failure = ex; frame.Set(); }
                finally { desktop.Dispose(); }
            }) { IsBackground = true }.Start();
            session.Start();
        };
        host.Start();
        if (!ready.WaitOne(10000)) throw new Exception("Registration deadline");
        Console.WriteLine("PASS loopback TLS registration");
        using var viewer = new ViewerDesktopSession(identity.Id, config.Routes, config.Root, _ => Task.FromResult("lab-safe-password".ToCharArray()), false, Runtime.Capabilities, null, null, 0, false, null, "735601131");
        VideoCodec? decoder = null;
        viewer.Faulted += ex => { if (!finishing) { Console.Error.WriteLine("VIEWER " + ex); failure = ex; frame.Set(); } };
        viewer.EncodedVideo += (kind, packet, pts, key) =>
        {
            var monitor = viewer.DesktopInfo.Monitors[0];
            // The decoder is created on the first packet, sized from monitor 0 of the host's
            // DesktopInfo and set to the codec kind of that packet.
            decoder ??= new VideoCodec(false, monitor.Width, monitor.Height, 20, kind);
            decoder.Input(packet, unchecked((long)pts));
            // The first packet that decodes to a frame releases the main wait. Later calls to Set
            // on the same event change nothing.
            if (decoder.Output(out _, out _) != null) frame.Set();
        };
        viewer.Start();
        if (!frame.WaitOne(15000)) throw new Exception("First frame deadline");
        // A fault also signals frame, so a successful wait alone does not prove a frame arrived.
        // failure must be checked as well.
        if (failure != null) throw failure;
        if (!consented) throw new Exception("Missing owner consent");
        Console.WriteLine("PASS password + owner consent + encrypted VP8 first image");
        viewer.Mouse(0, 80, 60);
        if (!input.WaitOne(3000)) throw new Exception("Input deadline");
        Console.WriteLine("PASS authorized X11 pointer input");
        viewer.SendClipboard(Encoding.UTF8.GetBytes("clipboard-laboratory"));
        if (!clipboard.WaitOne(3000)) throw new Exception("Clipboard deadline");
        Console.WriteLine("PASS consented encrypted clipboard");
        Console.WriteLine("PASS route=" + (viewer.IsDirect ? "direct" : "relay"));
        // This flag is set before anything is disposed, so the faults that shutdown raises are not
        // recorded as failures.
        finishing = true;
        viewer.Dispose();
        viewer.WaitStopped(3000);
        session?.Dispose();
        host.Dispose();
        host.WaitStopped(3000);
        // The second suite runs only after all sessions have stopped and their waits have
        // finished.
        RuntimeIntegrationTest.Run();
        Console.WriteLine("INTEGRATION OK");
        return 0;
    }
}

internal static class KeyboardLayout
{
    // Physical key identity from the desktop (never the produced character).
    // Values are scancode set 1; extended keys carry the 0xE0 prefix in the high byte.
    internal static uint Scan(PhysicalKey key)
    {
        if (key >= PhysicalKey.A && key <= PhysicalKey.Z)
        {
            const uint q=0x10,w=0x11,e=0x12,r=0x13,t=0x14,y=0x15,u=0x16,i=0x17,o=0x18,p=0x19,aa=0x1e,ss=0x1f,dd=0x20,ff=0x21,gg=0x22,hh=0x23,jj=0x24,kk=0x25,ll=0x26,z=0x2c,x=0x2d,c=0x2e,v=0x2f,bb=0x30,nn=0x31,mm=0x32;
            return key switch
            {
                PhysicalKey.Q=>q,PhysicalKey.W=>w,PhysicalKey.E=>e,PhysicalKey.R=>r,PhysicalKey.T=>t,
                PhysicalKey.Y=>y,PhysicalKey.U=>u,PhysicalKey.I=>i,PhysicalKey.O=>o,PhysicalKey.P=>p,
                PhysicalKey.A=>aa,PhysicalKey.S=>ss,PhysicalKey.D=>dd,PhysicalKey.F=>ff,PhysicalKey.G=>gg,
                PhysicalKey.H=>hh,PhysicalKey.J=>jj,PhysicalKey.K=>kk,PhysicalKey.L=>ll,
                PhysicalKey.Z=>z,PhysicalKey.X=>x,PhysicalKey.C=>c,PhysicalKey.V=>v,PhysicalKey.B=>bb,
                PhysicalKey.N=>nn,PhysicalKey.M=>mm,
                _=>0
            };
        }
        // This relies on the enum listing Digit1 to Digit9 consecutively. Digit5 becomes 2 + 4 =
        // 6, and Digit0 is handled separately as 11 below.
        if (key >= PhysicalKey.Digit1 && key <= PhysicalKey.Digit9) return 2 + ((uint)key - (uint)PhysicalKey.Digit1);
        // F1 to F10 follow each other in set 1 from 59, so F3 becomes 61. F11 and F12 are not
        // consecutive with them and appear in the table below.
        if (key >= PhysicalKey.F1 && key <= PhysicalKey.F10) return 59 + ((uint)key - (uint)PhysicalKey.F1);
        // Extended keys are written in decimal. NumPadEnter is 57372, which is 0xE01C: the E0
        // prefix over the base code 0x1C. Any key not listed, such as PrintScreen, returns 0.
        return key switch
        {
            PhysicalKey.Digit0=>11,PhysicalKey.Minus=>12,PhysicalKey.Equal=>13,PhysicalKey.Backspace=>14,PhysicalKey.Tab=>15,
            PhysicalKey.BracketLeft=>26,PhysicalKey.BracketRight=>27,PhysicalKey.Enter=>28,PhysicalKey.ControlLeft=>29,
            PhysicalKey.Semicolon=>39,PhysicalKey.Quote=>40,PhysicalKey.Backquote=>41,PhysicalKey.ShiftLeft=>42,
            PhysicalKey.Backslash=>43,PhysicalKey.Comma=>51,PhysicalKey.Period=>52,PhysicalKey.Slash=>53,
            PhysicalKey.ShiftRight=>54,PhysicalKey.NumPadMultiply=>55,PhysicalKey.AltLeft=>56,PhysicalKey.Space=>57,
            PhysicalKey.CapsLock=>58,PhysicalKey.NumLock=>69,PhysicalKey.ScrollLock=>70,PhysicalKey.NumPad7=>71,
            PhysicalKey.NumPad8=>72,PhysicalKey.NumPad9=>73,PhysicalKey.NumPadSubtract=>74,PhysicalKey.NumPad4=>75,
            PhysicalKey.NumPad5=>76,PhysicalKey.NumPad6=>77,PhysicalKey.NumPadAdd=>78,PhysicalKey.NumPad1=>79,
            PhysicalKey.NumPad2=>80,PhysicalKey.NumPad3=>81,PhysicalKey.NumPad0=>82,PhysicalKey.NumPadDecimal=>83,
            PhysicalKey.IntlBackslash=>86,PhysicalKey.F11=>87,PhysicalKey.F12=>88,PhysicalKey.Escape=>1,
            PhysicalKey.NumPadEnter=>57372,PhysicalKey.ControlRight=>57373,PhysicalKey.NumPadDivide=>57397,
            PhysicalKey.AltRight=>57400,PhysicalKey.Home=>57415,PhysicalKey.ArrowUp=>57416,PhysicalKey.PageUp=>57417,
            PhysicalKey.ArrowLeft=>57419,PhysicalKey.ArrowRight=>57421,PhysicalKey.End=>57423,PhysicalKey.ArrowDown=>57424,
            PhysicalKey.PageDown=>57425,PhysicalKey.Insert=>57426,PhysicalKey.Delete=>57427,
            PhysicalKey.MetaLeft=>57435,PhysicalKey.MetaRight=>57436,PhysicalKey.ContextMenu=>57437,
            _=>0
        };
    }
    /// <summary>
    /// Set 1 codes 1 to 83 and 86 to 88 pass through unchanged as evdev codes. Extended codes use
    /// the table, so 57372 (keypad Enter) becomes 96. Every other value, including ulong values too
    /// large for int, gives 0.
    /// </summary>
    internal static int Evdev(ulong scan) => scan is >= 1 and <= 83 or 86 or 87 or 88 ? (int)scan
        : scan switch
        {
            57372 => 96, 57373 => 97, 57397 => 98, 57400 => 100, 57415 => 102, 57416 => 103,
            57417 => 104, 57419 => 105, 57421 => 106, 57423 => 107, 57424 => 108, 57425 => 109,
            57426 => 110, 57427 => 111, 57435 => 125, 57436 => 126, 57437 => 127, _ => 0
        };
}

internal static class KeyboardTests
{
    /// <summary>
    /// Each check passes a boolean and a label to the caller's reporter, so one failure does not
    /// stop the remaining checks.
    /// </summary>
    internal static void Run(Action<bool, string> check)
    {
        check(KeyboardLayout.Evdev(KeyboardLayout.Scan(PhysicalKey.ControlLeft)) == 29 &&
            KeyboardLayout.Evdev(KeyboardLayout.Scan(PhysicalKey.ControlRight)) == 97 &&
            KeyboardLayout.Evdev(KeyboardLayout.Scan(PhysicalKey.AltRight)) == 100,
            "Physical input keeps left/right Control and AltGr separate");
        check(KeyboardLayout.Scan(PhysicalKey.NumPad1) == 79 &&
            KeyboardLayout.Evdev(KeyboardLayout.Scan(PhysicalKey.End)) == 107 &&
            KeyboardLayout.Evdev(KeyboardLayout.Scan(PhysicalKey.NumPadEnter)) == 96,
            "Keypad digits and Enter do not become navigation or main Enter keys");
        check(KeyboardLayout.Scan(PhysicalKey.PrintScreen) == 0 &&
            KeyboardLayout.Evdev(57399) == 0 && KeyboardLayout.Evdev(57438) == 0 &&
            KeyboardLayout.Evdev(UInt64.MaxValue) == 0,
            "Physical mapping rejects unsupported SysRq, power and out-of-range scans");
        // The shortcut must travel as a child and its scan must decode to evdev right Ctrl.
        var payload = ViewerKeyboardEvent.Scan(KeyboardLayout.Scan(PhysicalKey.ControlRight), true, false);
        var outer = new Reader(payload);
        // Field 15 of the outer message holds the keyboard message. Field 4 must carry the
        // extended scan, and field 9 must read 1.
        var message = outer.Child(15);
        check(message.Number(4) == 57373 && message.Number(9) == 1 && KeyboardLayout.Evdev(message.Number(4)) == 97,
            "Viewer scan wire contract reaches the Linux right-Control input code");
    }
}

internal static class LinuxPackageUpdates
{
    /// <summary>
    /// Only the three known manager names add a shell command. For null or any other string the
    /// text has no command at all, so a value from package metadata never reaches the output.
    /// </summary>
    internal static string Instructions(string? manager)
    {
        var command = manager switch
        {
            "apt" => "sudo apt update\nsudo apt install --only-upgrade soldelin",
            "apt-rpm" => "sudo apt-get update\nsudo apt-get install soldelin",
            "dnf" => "sudo dnf upgrade --refresh soldelin",
            _ => null
        };
        return "Обновления доступны в системном менеджере пакетов." +
            (command == null ? "" : " Чтобы установить их через терминал:\n\n" + command) +
            "\n\nТакже можно скачать пакет для своей системы с soldelin.example/linux/ и установить поверх текущей версии.";
    }

    internal static string CurrentInstructions()
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "package-info.json");
            // The size check comes before parsing, so a file over 4096 bytes is never read. A
            // missing file makes Length throw FileNotFoundException, which is an IOException and
            // is caught below.
            if (new FileInfo(path).Length > 4096) return Instructions(null);
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Only schema 1 is accepted. A missing property throws KeyNotFoundException, and a
            // non-integer schema throws InvalidOperationException or FormatException. Both fall
            // back to the generic text.
            if (document.RootElement.GetProperty("schema").GetInt32() != 1) return Instructions(null);
            // If manager is JSON null, GetString returns null, which also gives the generic text.
            return Instructions(document.RootElement.GetProperty("manager").GetString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or
            InvalidOperationException or FormatException or KeyNotFoundException) { return Instructions(null); }
    }

    internal static void Test(Action<bool, string> check)
    {
        check(Instructions("apt").Contains("--only-upgrade soldelin"),
            "Debian and Astra package updates use APT");
        check(Instructions("apt-rpm").Contains("apt-get install soldelin") &&
            !Instructions("apt-rpm").Contains("--only-upgrade"), "ALT package updates use its native APT-RPM command");
        check(Instructions("dnf").Contains("dnf upgrade --refresh soldelin"), "RED OS and ROSA package updates use DNF");
        // An unknown manager string must produce no command, and the DNF text must not mention a
        // .deb package.
        check(!Instructions("untrusted command").Contains("sudo") &&
            !Instructions("dnf").Contains(".deb"), "Unknown package metadata cannot inject commands or suggest a wrong package format");
    }
}
