/*
 * Keeps file-transfer paths inside one shared root directory on Linux. The constructor normalizes
 * the root to an absolute path ending in one slash. Resolve turns a requested path into a full
 * path, requires it to lie under that root, rejects a link in any of its ancestors and runs a
 * native boundary check. Relative, MakeDirectory and ProtectRoot all go through Resolve, and
 * LinuxFileBoundary wraps the native calls of the platform library.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SoldeLin.Client;

public sealed class SharedFiles
{
    /// <summary>
    /// Root always ends with a slash, and a root of / stays /.
    /// </summary>
    public readonly string Root;
    public string[] Roots { get { return new[] { Root }; } }
    public bool AllDrives { get { return false; } }
    /// <summary>
    /// Root without its trailing slash, except that / stays /. Resolve and ProtectRoot use it to
    /// recognize the root itself.
    /// </summary>
    private string Base { get { return Root == "/" ? "/" : Root.TrimEnd('/'); } }

    public SharedFiles(string root)
    {
        Root = Path.GetFullPath(root).TrimEnd('/') + "/";
        if (!Directory.Exists(Root)) throw new IOException("Выберите папку для передачи.");
        CheckAncestors(Root);
        LinuxFileBoundary.Require(Root, false);
    }

    /// <summary>
    /// Walks from / through each component, validating each name and throwing if any prefix is a
    /// link to a file or directory. For example, /a/b/c checks /a, then /a/b, then /a/b/c.
    /// </summary>
    private static void CheckAncestors(string path)
    {
        var current = "/";
        foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            TransferPaths.Name(name);
            current = Path.Combine(current, name);
            var file = new FileInfo(current);
            var dir = new DirectoryInfo(current);
            if (file.LinkTarget != null || dir.LinkTarget != null)
                throw new IOException("Ссылки недоступны для передачи файлов.");
        }
    }

    /// <summary>
    /// An empty path means the root. GetFullPath collapses .. segments before the prefix test, and
    /// it resolves a relative path against the process's current directory, not against Root.
    /// </summary>
    public string Resolve(string path, bool allowMissing = false)
    {
        TransferPaths.PathText(path);
        if (string.IsNullOrEmpty(path)) path = Root;
        var full = Path.GetFullPath(path);
        // Base matches the root itself when GetFullPath returns it without a trailing slash.
        if (full != Base && !full.StartsWith(Root, StringComparison.Ordinal))
            throw new IOException("Путь вне разрешённой папки.");
        CheckAncestors(full);
        LinuxFileBoundary.Require(full, allowMissing);
        // Unless allowMissing is set, the path must already exist as a file or a directory.
        if (!allowMissing && !Directory.Exists(full) && !File.Exists(full))
            throw new IOException("Файл не найден.");
        return full;
    }

    /// <summary>
    /// Backslashes are treated as separators, at most 32 components are allowed, and each is
    /// validated. The parent must exist, and the joined result may be missing.
    /// </summary>
    public string Relative(string parent, string name)
    {
        if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name)) throw new IOException("Недопустимое имя.");
        var parts = name.Replace('\\', '/').Split('/');
        if (parts.Length > 32) throw new IOException("Слишком много вложенных папок.");
        foreach (var part in parts) TransferPaths.Name(part);
        return Resolve(Path.Combine(Resolve(parent), string.Join("/", parts)), true);
    }

    /// <summary>
    /// Resolves with allowMissing set, creates the directory, then resolves again without it, so
    /// the created path passes the boundary check and is confirmed to exist.
    /// </summary>
    public void MakeDirectory(string path)
    {
        path = Resolve(path, true);
        Directory.CreateDirectory(path);
        Resolve(path);
    }

    /// <summary>
    /// Resolve runs first, so a path outside the root or a missing path fails with its errors
    /// before the root comparison.
    /// </summary>
    public void ProtectRoot(string path)
    {
        // Throws when the path is the shared root itself, with or without a trailing slash.
        if (Path.TrimEndingDirectorySeparator(Resolve(path)) == Base)
            throw new IOException("Нельзя изменить корневую папку.");
    }
}

internal static class LinuxFileBoundary
{
    [DllImport("soldelin-platform", CallingConvention = CallingConvention.Cdecl)]
    private static extern int RuFileBoundary([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int allowMissing);
    [DllImport("soldelin-platform", CallingConvention = CallingConvention.Cdecl)]
    private static extern int RuOpenRegularRead([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    /// <summary>
    /// The native call returns a file descriptor, or a negative value on refusal. SafeFileHandle
    /// owns the descriptor, and it is disposed if the FileStream cannot be built.
    /// </summary>
    internal static FileStream OpenRead(string path)
    {
        var descriptor = RuOpenRegularRead(path);
        if (descriptor < 0)
            throw new IOException("Выберите обычный доступный файл.");
        var handle = new SafeFileHandle((IntPtr)descriptor, true);
        try { return new FileStream(handle, FileAccess.Read); }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// The native check must return exactly 1; any other result throws. allowMissing is passed as 1
    /// or 0.
    /// </summary>
    internal static void Require(string path, bool allowMissing)
    {
        if (RuFileBoundary(path, allowMissing ? 1 : 0) != 1)
            throw new IOException("Ссылки, устройства и служебные файлы Linux недоступны для передачи.");
    }
    /// <summary>
    /// Turns a boundary refusal into false; exceptions of other types still propagate.
    /// </summary>
    internal static bool Visible(string path)
    {
        try { Require(path, false); return true; }
        catch (IOException) { return false; }
    }
}
