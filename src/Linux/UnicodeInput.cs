using System.Runtime.InteropServices;

namespace SoldeLin.Linux;

/// <summary>
/// Types single characters into the owner's X11 desktop through XTest (RuXText maps unmapped
/// symbols to a spare key code). Wayland desktops are refused: there XTest reaches only Xwayland
/// windows, so text would be lost silently instead of falling back. The display is opened lazily
/// and reopened after Dispose or a failure.
/// </summary>
sealed class UnicodeInput : IDisposable
{
    const string Library = "soldelin-platform";
    IntPtr handle;
    long retryAt;
    [DllImport(Library)] static extern IntPtr RuXOpen();
    [DllImport(Library)] static extern int RuXText(IntPtr handle, uint codepoint);
    [DllImport(Library)] static extern void RuXClose(IntPtr handle);
    internal bool Send(uint scalar)
    {
        if (handle == IntPtr.Zero)
        {
            // After a failed open, Send returns false without retrying for 3 seconds.
            if (Environment.TickCount64 < retryAt) return false;
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"))
                || Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") == "wayland"
                || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
                || (handle = RuXOpen()) == IntPtr.Zero)
            {
                retryAt = Environment.TickCount64 + 3000;
                return false;
            }
        }
        return RuXText(handle, scalar) == 1;
    }
    /// <summary>
    /// Closes the display (releasing held keys and spare key codes); the next Send reopens it.
    /// </summary>
    public void Dispose()
    {
        if (handle != IntPtr.Zero) { RuXClose(handle); handle = IntPtr.Zero; }
    }
}
