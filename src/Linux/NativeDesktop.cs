/*
 * Drives a Linux graphical desktop for screen capture and remote input through one of three
 * backends, chosen once in the constructor. These are ConsoleCapture when it is installed, the
 * portal on a Wayland session, and the native X11 library otherwise. Capture returns NV12 frames,
 * which Bgra can expand to 32-bit pixels. Input decodes wire packets into pointer, key, scan-code
 * and text events and routes each one to the chosen backend. Every public member that touches a
 * backend takes nativeGate, and a zero handle marks the object as disposed.
 */
using System;
using System.Runtime.InteropServices;
using SoldeLin.Compatibility;
using static SoldeLin.Compatibility.Wire;

namespace SoldeLin.Linux;

public sealed class NativeDesktop : IDisposable
{
    const string Library = "soldelin-platform";
    /// <summary>
    /// Holds the real X11 handle, or the placeholder 1 for the console and portal backends, so the
    /// zero-means-disposed checks work for all three.
    /// </summary>
    IntPtr handle;
    readonly bool portal;
    readonly ConsoleCapture? console;
    readonly Func<bool> inputAllowed;
    /// <summary>
    /// Set only for the portal and X11 backends. With a console backend, Width and Height come from
    /// the console instead.
    /// </summary>
    int width, height;

    [DllImport(Library)] static extern IntPtr RuXOpen();
    [DllImport(Library)] static extern int RuXSize(IntPtr handle, out int w, out int h);
    [DllImport(Library)] static extern int RuXCapture(IntPtr handle, byte[] output, int size,
                                                      int w, int h);
    [DllImport(Library)] static extern int RuXPointer(IntPtr handle, int kind, int button,
                                                      int x, int y);
    [DllImport(Library)] static extern int RuXKey(IntPtr handle, ulong sym, int down);
    [DllImport(Library)] static extern int RuXScan(IntPtr handle, int code, int down);
    [DllImport(Library)] static extern int RuXText(IntPtr handle, uint unicode);
    [DllImport(Library)] static extern void RuXRelease(IntPtr handle);
    [DllImport(Library)] static extern void RuXClose(IntPtr handle);
    public int Width => console?.Width ?? width;
    public int Height => console?.Height ?? height;
    public DesktopMonitor[] Monitors => console?.Monitors ??
        [new DesktopMonitor(0, 0, Width, Height, true)];
    internal bool OwnerDesktopPresent => console?.OwnerDesktopPresent ?? true;

    public static bool Wayland => Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") == "wayland";
    /// <summary>
    /// A Wayland session needs the portal to be ready, and any other session needs a non-empty
    /// DISPLAY.
    /// </summary>
    public static bool Available => ConsoleCapture.Installed ||
        (Wayland ? PortalAccess.Ready
                 : !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")));
    public static bool CanControl => ConsoleCapture.Installed || !Wayland || PortalAccess.CanControl;
    /// <summary>
    /// Serializes backend calls across threads and keeps Dispose from zeroing the handle in the
    /// middle of another call.
    /// </summary>
    readonly object nativeGate = new();

    public NativeDesktop(Func<bool>? allowProtected = null, Func<bool>? inputAllowed = null)
    {
        this.inputAllowed = inputAllowed ?? (() => true);
        if (ConsoleCapture.Installed)
        {
            console = new ConsoleCapture(allowProtected, this.inputAllowed);
            handle = new IntPtr(1);
            return;
        }
        portal = Wayland;
        if (portal)
        {
            PortalAccess.Size(out width, out height);
            handle = new IntPtr(1);
            return;
        }
        if (!Available) throw new InvalidOperationException("Графический рабочий стол недоступен.");
        handle = RuXOpen();
        if (handle == IntPtr.Zero) throw new InvalidOperationException("Не удалось открыть рабочий стол X11.");
        // RuXSize must return 1. On failure the handle is closed here, because a constructor that
        // throws leaves no object for a caller to dispose.
        if (RuXSize(handle, out width, out height) != 1)
        {
            Dispose();
            throw new InvalidOperationException("Поддерживается экран от 16×16 до 3840×2160.");
        }
    }

    public void Select(int monitor)
    {
        lock (nativeGate)
        {
            // Without a console backend only monitor 0 exists, which matches the single entry that
            // Monitors reports.
            if (console is not null) console.Select(monitor);
            else if (monitor != 0) throw new ArgumentOutOfRangeException(nameof(monitor));
        }
    }

    internal bool RefreshLayout()
    {
        lock (nativeGate) return console?.RefreshLayout() == true;
    }

    public byte[] Capture() => Capture(true);

    public byte[] Capture(bool includeCursor)
    {
        lock (nativeGate)
        {
            if (handle == IntPtr.Zero) throw new ObjectDisposedException(nameof(NativeDesktop));
            if (console is not null) return console.Capture(includeCursor);
            if (portal) return PortalAccess.Capture(Width, Height);
            // The buffer uses the NV12 size, so a 1920×1080 screen needs 3110400 bytes.
            var frame = new byte[Width * Height * 3 / 2];
            if (RuXCapture(handle, frame, frame.Length, Width, Height) != 1)
                throw new InvalidOperationException("Экран изменён или заблокирован. Переподключитесь.");
            return frame;
        }
    }

    void Pointer(int kind, int button, int x, int y)
    {
        if (console is not null) console.Pointer(kind, button, x, y);
        else if (portal) PortalAccess.Pointer(kind, button, x, y);
        else RuXPointer(handle, kind, button, x, y);
    }
    void Key(ulong sym, int down)
    {
        if (console is not null) console.Key(sym, down);
        else if (portal) PortalAccess.Key(sym, down);
        else RuXKey(handle, sym, down);
    }

    /// <summary>
    /// If down or press is set, a key-down is sent, and press adds an immediate key-up; if both are
    /// false, only a key-up is sent. Codes that KeyboardLayout.Evdev maps to 0 are dropped.
    /// </summary>
    void Scan(ulong value, bool down, bool press)
    {
        var code = KeyboardLayout.Evdev(value);
        void Send(int state)
        {
            if (console is not null) console.Scan(code, state);
            else if (portal) PortalAccess.Scan(code, state);
            else RuXScan(handle, code, state);
        }
        if (code == 0) return;
        Send(down | press ? 1 : 0);
        if (press) Send(0);
    }

    void Text(uint unicode)
    {
        if (console is not null) console.Text(unicode);
        else if (portal) PortalAccess.Text(unicode);
        else RuXText(handle, unicode);
    }

    public void Input(Reader packet)
    {
        lock (nativeGate)
        {
            // Packets that arrive after Dispose, or while input is not allowed, are discarded
            // whole.
            if (handle == IntPtr.Zero || !inputAllowed()) return;
            InputCore(packet);
        }
    }

    void InputCore(Reader packet)
    {
        if (packet.Has(10))
        {
            var mouse = packet.Child(10);
            var info = (uint)mouse.Number(1);
            // The low three bits hold the action and the remaining bits the button, so info 9
            // gives action 1 with button 1.
            int action = (int)(info & 7);
            int button = (int)(info >> 3);
            int x = mouse.Signed(2), y = mouse.Signed(3);
            if (action == 0)
            {
                if (console is not null)
                {
                    var selected = console.SelectedMonitor;
                    // Wire coordinates are global across monitors. Subtracting the selected
                    // monitor's origin makes them local before they are clamped to its size.
                    x -= selected.X;
                    y -= selected.Y;
                }
                Pointer(0, 0,
                        Math.Clamp(x, 0, Width - 1), Math.Clamp(y, 0, Height - 1));
            }
            else if (action is 1 or 2)
            {
                // Buttons other than 1, 2 and 4 are ignored.
                int code = button switch { 1 => 1, 2 => 3, 4 => 2, _ => 0 };
                if (code > 0) Pointer(action, code, x, y);
            }
            else if (action == 3)
            {
                // For the wheel, the y field carries the delta. It is sent as press-release pairs
                // of button 4 when positive and button 5 otherwise, capped at ten pairs: y = -3
                // gives three pairs of button 5, and 0 sends nothing.
                int delta = y;
                int button_value = delta > 0 ? 4 : 5;
                for (int step = 0; step < Math.Min(10, Math.Abs(delta)); ++step)
                {
                    Pointer(1, button_value, 0, 0);
                    Pointer(2, button_value, 0, 0);
                }
            }
        }
        if (packet.Has(15))
        {
            var key = packet.Child(15);
            if (key.Has(6))
            {
                // The console's text scene is captured before typing starts and compared before
                // each rune. If input is withdrawn or the scene changes, held input is released
                // and the rest of the text is dropped. The scene value is dereferenced only when
                // console is not null.
                var scene = console?.TextScene();
                try
                {
                    foreach (var r in key.Text(6).EnumerateRunes())
                    {
                        if (!inputAllowed() || console is not null && !console.SameTextScene(scene!.Value))
                        {
                            ReleaseInput();
                            return;
                        }
                        Text((uint)r.Value);
                    }
                }
                catch (TextSceneChangedException)
                {
                    ReleaseInput();
                }
                return;
            }
            // Field 9 tells how field 4 is encoded: 1 means a scan code, and 2 means a character
            // stored in bits 16 and up.
            if (key.Has(4) && key.Number(9) == 1)
            {
                Scan(key.Number(4), key.Number(1) != 0, key.Number(2) != 0);
                return;
            }
            var control = key.Number(3);
            if (control == 101)
            {
                // Control 101 locks the session on a background task, only when an owner desktop
                // is present and input is allowed. The packet handler does not wait for it.
                if (OwnerDesktopPresent && inputAllowed())
                    _ = System.Threading.Tasks.Task.Run(SessionLock.TryLock);
                return;
            }
            var sym = ControlKey(control);
            if (sym == 0 && key.Has(4) && key.Number(9) == 2)
            {
                ulong unicode = key.Number(4) >> 16;
                // Fallback keysyms exist only for letters and digits. 'A' (65) becomes 97, its
                // lower-case form; any other character gives 0, and the key is dropped.
                sym = unicode is >= 'A' and <= 'Z' ? unicode + 32 : unicode is >= '0' and <= '9' ? unicode : 0;
            }
            if (sym == 0) return;
            bool up = key.Number(2) != 0;
            // Field 2 set means a full tap, a press followed by a release. Field 1 alone only
            // presses, and with neither field set a single release is sent.
            bool press = key.Number(1) != 0 || up;
            Key(sym, press ? 1 : 0);
            if (up) Key(sym, 0);
        }
    }

    /// <summary>
    /// Maps wire control codes to X keysyms. Codes 13 through 20 form a run, so 13 gives 0xFFBF and
    /// 20 gives 0xFFC6; unknown codes give 0.
    /// </summary>
    static ulong ControlKey(ulong v) => v switch
    {
        1 => 0xFFE9, 2 => 0xFF08, 3 => 0xFFE5, 4 => 0xFFE3, 5 => 0xFFFF, 6 => 0xFF54,
        7 => 0xFF57, 8 => 0xFF1B, 9 => 0xFFBE, 10 => 0xFFC7, 11 => 0xFFC8, 12 => 0xFFC9,
        >= 13 and <= 20 => 0xFFBF + v - 13,
        21 => 0xFF50, 22 => 0xFF51, 23 => 0xFFEB, 24 => 0xFFE9, 25 => 0xFF56, 26 => 0xFF55,
        27 => 0xFF0D, 28 => 0xFF53, 29 => 0xFFE1, 30 => 0x0020, 31 => 0xFF09, 32 => 0xFF52,
        58 => 0xFF63, _ => 0
    };
    /// <summary>
    /// Maps scan codes to keysyms, with the printable ranges indexed into character tables, so 16
    /// gives 'q'. Values above 57344 are 0xE000 plus a base code: 57373 is 0xE01D and shares the
    /// keysym of 29.
    /// </summary>
    static ulong ScanKey(ulong scan) => scan switch
    {
        >= 2 and <= 13 => "1234567890-="[(int)scan - 2],
        >= 16 and <= 27 => "qwertyuiop[]"[(int)scan - 16],
        >= 30 and <= 41 => "asdfghjkl;'`"[(int)scan - 30],
        >= 44 and <= 53 => "zxcvbnm,./"[(int)scan - 44],
        1 => 0xFF1B, 14 => 0xFF08, 15 => 0xFF09, 28 => 0xFF0D, 29 or 57373 => 0xFFE3,
        42 or 54 => 0xFFE1, 56 or 57400 => 0xFFE9, 57 => 0x0020, 57416 => 0xFF52, 57419 => 0xFF51,
        57421 => 0xFF53, 57424 => 0xFF54, 57427 => 0xFFFF, _ => 0
    };

    public void ReleaseInput()
    {
        lock (nativeGate)
        if (handle != IntPtr.Zero)
        {
            if (console is not null) console.Release();
            else if (portal) PortalAccess.Release();
            else RuXRelease(handle);
        }
    }

    /// <summary>
    /// Zeroing the handle makes later Capture calls throw ObjectDisposedException and makes Input
    /// and ReleaseInput do nothing. A second Dispose is a no-op.
    /// </summary>
    public void Dispose()
    {
        lock (nativeGate)
        if (handle != IntPtr.Zero)
        {
            if (console is not null) console.Dispose();
            else if (portal) PortalAccess.Release();
            else RuXClose(handle);
            handle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Converts NV12 to BGRA bytes with opaque alpha, using integer BT.601 limited-range
    /// coefficients. Luma 16 with neutral chroma gives 0, and luma 235 gives 255.
    /// </summary>
    public static byte[] Bgra(byte[] nv12, int w, int h)
    {
        var output = new byte[w * h * 4];
        for (int y = 0; y < h; ++y)
            for (int x = 0; x < w; ++x)
            {
                int luma = y * w + x;
                // Each chroma pair covers a 2×2 block: it sits in row y/2 of the interleaved
                // plane, at the even column x&~1. For w 4 and h 2, pixel (3,1) reads bytes 10 and
                // 11.
                int uv = w * h + y / 2 * w + (x & ~1);
                int c = nv12[luma] - 16, d = nv12[uv] - 128, e = nv12[uv + 1] - 128;
                // U drives byte 0 (blue) and V drives byte 2 (red), and both feed green.
                output[4 * luma + 0] = (byte)Math.Clamp((298 * c + 516 * d + 128) >> 8, 0, 255);
                output[4 * luma + 1] = (byte)Math.Clamp((298 * c - 100 * d - 208 * e + 128) >> 8, 0, 255);
                output[4 * luma + 2] = (byte)Math.Clamp((298 * c + 409 * e + 128) >> 8, 0, 255);
                output[4 * luma + 3] = 255;
            }
        return output;
    }
}
