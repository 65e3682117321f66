using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SoldeLin.Linux;

/// <summary>Binds each non-root UI process to its own installed profile and service.</summary>
internal sealed class InstalledOwner
{
    internal readonly uint Uid;
    internal readonly string ProfilePath, SocketPath;
    /// <summary>
    /// ReloadAfterSetup swaps in a new Lazy. Instances already taken from Current keep their old
    /// values.
    /// </summary>
    private static Lazy<InstalledOwner> installed = new Lazy<InstalledOwner>(Read);

    [DllImport("soldelin-platform", CallingConvention = CallingConvention.Cdecl)]
    private static extern int RuReadInstalledOwner(
        [Out] byte[] profile, int length, [Out] byte[] socket, int socketLength);
    [DllImport("libc")]
    private static extern uint geteuid();

    private InstalledOwner(uint uid, string profile, string socket)
    {
        Uid = uid;
        ProfilePath = profile;
        SocketPath = socket;
    }

    /// <summary>Reads once because the profile and service path cannot change in a live process.</summary>
    internal static InstalledOwner Current => installed.Value;

    /// <summary>Refresh the cached machine setup after the user explicitly installs it.</summary>
    internal static void ReloadAfterSetup() => installed = new Lazy<InstalledOwner>(Read);

    /// <summary>True only when the installed owner matches the Unix account that started this UI.</summary>
    internal bool IsCurrentUser => DesktopUser.IsOrdinary(Uid) && Uid == geteuid();

    private static InstalledOwner Read()
    {
        // Buffers include the native terminator.
        var profile = new byte[4097];
        // 108 bytes matches the Linux Unix-socket path field: 107 characters plus the terminator.
        var service = new byte[108];
        var result = RuReadInstalledOwner(profile, profile.Length, service, service.Length);
        // A negative result means a configuration file exists but could not be validated.
        if (result < 0) throw new IOException("Настройки службы повреждены. Переустановите РуЭкран.");
        // Zero means no installed owner.
        if (result == 0) return new InstalledOwner(0, null, null);
        // Strict UTF-8 throws on invalid bytes instead of substituting characters.
        var utf8 = new UTF8Encoding(false, true);
        // A buffer without a terminator gives index -1, which makes GetString throw.
        var profilePath = utf8.GetString(profile, 0, Array.IndexOf(profile, (byte)0));
        var socketPath = utf8.GetString(service, 0, Array.IndexOf(service, (byte)0));
        // Requiring each path to equal its full form rejects relative paths and segments such as
        // "/home/u/../x".
        if (!Path.IsPathFullyQualified(profilePath) || !Path.IsPathFullyQualified(socketPath)
            || profilePath != Path.GetFullPath(profilePath)
            || socketPath != Path.GetFullPath(socketPath))
            throw new IOException("Неверная папка службы РуЭкран.");
        // A positive result is the owner's uid.
        return new InstalledOwner((uint)result, profilePath, socketPath);
    }
}
