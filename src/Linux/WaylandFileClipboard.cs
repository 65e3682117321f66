/*
 * Reads the file list of the Wayland clipboard. Read expects one reply framed as a four-byte
 * little-endian length plus UTF-8 text and hands that text to Parse. Parse turns it into local
 * paths and throws IOException on any bad entry. Read returns null for an unavailable tool, helper
 * or reply, or for a rejected list.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace SoldeLin.Linux;

// External Wayland selections have no Avalonia event. wl-paste's --watch mode
// runs the helper for the current text/uri-list offer; the first framed reply
// is read and the watcher is then stopped.
internal static class WaylandFileClipboard
{
    /// <summary>
    /// Caps both the framed reply length and the UTF-8 byte count of parsed text at 1 MiB.
    /// </summary>
    private const int Limit = 1_048_576;
    internal static bool Available => NativeDesktop.Wayland && File.Exists("/usr/bin/wl-paste");

    internal static string[] Parse(string text)
    {
        // The size check counts bytes, not chars: 600,000 two-byte Cyrillic chars give 1,200,000
        // bytes and fail.
        if (text == null || System.Text.Encoding.UTF8.GetByteCount(text) > Limit)
            throw new IOException("Слишком много файлов для буфера.");
        // Some sources (libfm file managers) end the list with a NUL.
        text = text.TrimEnd('\0');
        // An empty or NUL-only list yields an empty array, not an error.
        if (text.Length == 0) return [];
        // Splits on LF and strips a trailing CR so CRLF lists work. Empty lines and '#' comment
        // lines are dropped.
        string[] rawLines = [.. text.Split('\n')
            .Select(s => s.EndsWith('\r') ? s[..^1] : s)
            .Where(s => s.Length > 0 && !s.StartsWith('#'))];
        // Only kept lines count toward the 8192 limit.
        if (rawLines.Length > 8192) throw new IOException("Слишком много файлов для буфера.");
        return [.. rawLines.Select(line =>
        {
            // One bad line rejects the whole list; only escaped (printable ASCII) host-less file
            // URIs without user info, query or fragment pass. IsWellFormedOriginalString is not
            // used: it refuses "%D0%9F%20W" (escaped Cyrillic next to an escaped space).
            if (line.Any(c => c <= ' ' || c >= 127) || !Uri.TryCreate(line, UriKind.Absolute, out Uri? uri) ||
                !uri.IsFile || uri.Host.Length > 0 ||
                uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
                throw new IOException("Выберите файлы на локальном диске.");
            string path = uri.LocalPath;
            if (!Path.IsPathFullyQualified(path) || path.Length > 4096 || path.Any(c => c < ' ' || c == 127))
                throw new IOException("Недопустимый путь в буфере файлов.");
            return path;
        })];
    }

    internal static async Task<string[]?> Read()
    {
        if (!Available) return null;
        string helper = Path.Combine(AppContext.BaseDirectory, "wayland-files.py");
        Profile.RejectLink(helper);
        if (!File.Exists(helper)) return null;
        ProcessStartInfo info = new("/usr/bin/wl-paste")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // wl-paste runs python3 in isolated mode (-I) with the helper for text/uri-list offers on
        // seat0. ArgumentList passes each argument without shell quoting.
        foreach (string arg in new[] { "--seat", "seat0", "--type", "text/uri-list", "--watch",
            "/usr/bin/python3", "-I", helper })
            info.ArgumentList.Add(arg);
        using Process process = new() { StartInfo = info };
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(1.8));
        string[]? result = null;
        Exception? failure = null;
        // Expected failures give a null result. Any other exception is saved so the process is
        // still killed before it is rethrown.
        try
        {
            try
            {
                if (!process.Start()) return null;
                byte[] header = new byte[4];
                // Both reads share one 1.8-second token. A slow reply cancels and yields null.
                await process.StandardOutput.BaseStream.ReadExactlyAsync(header, timeout.Token);
                // Example: header bytes 10 00 00 00 give a length of 16.
                uint length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header);
                // The length is checked before allocation, so the cast to int below is always in
                // range.
                if (length > Limit) throw new IOException("Слишком много файлов для буфера.");
                byte[] bytes = new byte[(int)length];
                await process.StandardOutput.BaseStream.ReadExactlyAsync(bytes, timeout.Token);
                // The strict decoder throws on invalid UTF-8 instead of substituting characters,
                // and that also maps to null.
                result = Parse(new System.Text.UTF8Encoding(false, true).GetString(bytes));
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or
                InvalidOperationException or Win32Exception or System.Text.DecoderFallbackException) { result = null; }
        }
        catch (Exception exception) { failure = exception; }
        // --watch keeps wl-paste running after the reply, so the whole process tree is killed and
        // awaited. Id throws InvalidOperationException if the process never started, and that
        // exception is swallowed.
        try { if (process.Id > 0 && !process.HasExited) { process.Kill(true); await process.WaitForExitAsync(); } }
        catch (InvalidOperationException) { } catch (Win32Exception) { }
        // The saved exception is rethrown with its original stack trace.
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }
}
