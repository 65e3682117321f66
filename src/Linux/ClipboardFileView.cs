/*
 * Presents offered clipboard entries as files under a private per-session directory and serves
 * their bytes on demand to a helper process. The constructor checks the runtime directory, creates
 * a nonce-named tree, binds an owner-only Unix socket, writes a JSON definition and starts the
 * helper as a transient systemd user unit. It then waits for the helper to create a "ready" file.
 * The listener thread answers fixed-format read requests by calling the supplied `read` delegate,
 * with the `allowed` check applied both before and after the read. Disposal is idempotent: it
 * closes the socket, stops the unit and removes the files it created.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

/// <summary>Personal lazy clipboard provider; its unit cannot outlive the 920-second lease.</summary>
internal sealed class ClipboardFileView : IDisposable
{
    [DllImport("libc")] private static extern uint geteuid();
    [DllImport("libc")] private static extern uint getegid();
    private readonly ClipboardFileOffer offer;
    private readonly Func<bool> allowed;
    private readonly Func<int, long, int, byte[]> read;
    private readonly string root, socketPath, unit, nonce;
    private readonly Socket listener;
    private readonly Thread worker;
    /// <summary>
    /// Allows at most 8 reads in flight; extra requests are refused at once rather than queued.
    /// </summary>
    private readonly SemaphoreSlim reads = new(8);
    /// <summary>
    /// 0 while open and 1 once disposed; the Listen loop and Ready both read it.
    /// </summary>
    private int closed;
    internal readonly string[] Paths;
    internal bool Ready => Volatile.Read(ref closed) == 0 && File.Exists(Path.Combine(root, "ready"));
    internal static string[] RootNames(ClipboardFileOffer value) => value.Entries.Where(entry => entry.Name.IndexOf('\\') < 0).Select(entry => entry.Name).ToArray();

    /// <summary>
    /// Any failure after setup begins calls Dispose before rethrowing, so a partly built view does
    /// not leave a socket, a unit or a directory behind.
    /// </summary>
    internal ClipboardFileView(ClipboardFileOffer offer, Func<bool> allowed, Func<int, long, int, byte[]> read)
    {
        this.offer = offer; this.allowed = allowed; this.read = read;
        // Refuses to run with an effective uid of 0.
        uint uid = geteuid(); if (uid == 0) throw new IOException("Буфер файлов доступен в сеансе обычного пользователя.");
        // The runtime directory must already exist and is only checked; the nested directories
        // below are created with mode 0700.
        string runtime = RuntimeDirectory(uid); PrivateDirectory(runtime, true);
        nonce = Guid.NewGuid().ToString("N"); root = Path.Combine(runtime, "soldelin-clipboard-" + nonce); PrivateDirectory(root, false);
        string mount = Path.Combine(root, "files"); PrivateDirectory(mount, false); socketPath = Path.Combine(root, "control.sock"); unit = "soldelin-clipboard-" + nonce;
        Paths = RootNames(offer).Select(name => Path.Combine(mount, name)).ToArray();
        listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP); worker = null!;
        try
        {
            // The socket file is limited to owner read/write before Listen, and each accepted peer
            // is also checked by HostIpc.SameOwner.
            listener.Bind(new UnixDomainSocketEndPoint(socketPath)); File.SetUnixFileMode(socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite); listener.Listen(12);
            worker = new Thread(Listen) { IsBackground = true, Name = "SoldeLin clipboard file view" }; worker.Start();
            string definitionPath = Path.Combine(root, "view.json");
            // The helper gets the uid, gid, host pid, nonce and the full entry list; IncludeFields
            // makes the serializer write public fields as well as properties.
            File.WriteAllText(definitionPath, JsonSerializer.Serialize(new { owner = uid, group = getegid(), host = Environment.ProcessId, nonce, entries = offer.Entries }, new JsonSerializerOptions { IncludeFields = true }), new UTF8Encoding(false)); File.SetUnixFileMode(definitionPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            string helper = Path.Combine(AppContext.BaseDirectory, "clipboard-files.py"); Profile.RejectLink(helper);
            if (!File.Exists(helper)) throw new IOException("Не найден компонент буфера файлов.");
            string exitCommand = "--property=ExecStopPost=/usr/bin/python3 -I " + UnitArgument(helper) + " --cleanup " + UnitArgument(definitionPath);
            // The unit runs with umask 0077 and ends after 920 seconds; its stop hook calls the
            // helper with --cleanup on the same definition file.
            Command("/usr/bin/systemd-run", "--user", "--quiet", "--collect", "--unit=" + unit, "--property=UMask=0077", "--property=RuntimeMaxSec=920", exitCommand, "/usr/bin/python3", "-I", helper, definitionPath);
            var timeout = Stopwatch.StartNew();
            // Polls every 25 ms for up to 5 seconds and aborts early if permission is withdrawn
            // while waiting.
            while (!File.Exists(Path.Combine(root, "ready"))) { if (!allowed() || timeout.ElapsedMilliseconds > 5000) throw new IOException("Буфер файлов недоступен. Используйте окно «Передать файлы»."); Thread.Sleep(25); }
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Request layout: "RCFS", the 32-character nonce, then int32 index, int64 offset and int32
    /// count. Replies are an int32 length followed by data, or -1.
    /// </summary>
    private void Listen()
    {
        while (Volatile.Read(ref closed) == 0)
        {
            Socket? client = null;
            try
            {
                client = listener.Accept(); client.ReceiveTimeout = 2000; client.SendTimeout = 5000;
                if (!HostIpc.SameOwner(client)) { client.Dispose(); continue; }
                using var stream = new NetworkStream(client, false); using var input = new BinaryReader(stream, Encoding.UTF8, true);
                byte[] header = input.ReadBytes(36);
                // A wrong length, tag or nonce drops the connection without any reply.
                if (header.Length != 36 || Encoding.ASCII.GetString(header, 0, 4) != "RCFS" || Encoding.ASCII.GetString(header, 4, 32) != nonce) { stream.Dispose(); client.Dispose(); continue; }
                int index = input.ReadInt32(); long offset = input.ReadInt64(); int count = input.ReadInt32();
                // Index -1 is a status probe: it replies 0 while access is allowed and -1
                // otherwise.
                if (index == -1)
                {
                    using Socket socket = client; using var response = new NetworkStream(socket, false); using var output = new BinaryWriter(response, Encoding.UTF8, true);
                    output.Write(allowed() ? 0 : -1); continue;
                }
                // An offset equal to Size is allowed (a read at end of file); count is limited to
                // 1..65,536, and Wait(0) takes a read slot without blocking.
                if (index < 0 || index >= offer.Entries.Length || offer.Entries[index].Directory || offset < 0 || offset > offer.Entries[index].Size || count < 1 || count > 65_536 || !allowed() || !reads.Wait(0))
                {
                    using Socket socket = client; using var response = new NetworkStream(socket, false); using var output = new BinaryWriter(response, Encoding.UTF8, true);
                    output.Write(-1); continue;
                }
                // Setting `client` to null hands the socket over to the task, so the catch below
                // will not dispose it while the read is still running.
                Socket owned = client; client = null;
                Task.Run(() =>
                {
                    try
                    {
                        using var socket = owned; using var response = new NetworkStream(socket, false); using var output = new BinaryWriter(response, Encoding.UTF8, true);
                        byte[] data = read(index, offset, count);
                        // Permission is checked again after the read, because the read may be slow
                        // and access may be revoked meanwhile; data longer than requested is
                        // refused.
                        if (!allowed() || data.Length > count) output.Write(-1); else { output.Write(data.Length); output.Write(data); }
                    }
                    catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
                    finally { owned.Dispose(); reads.Release(); }
                });
            }
            catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
            { client?.Dispose(); if (Volatile.Read(ref closed) != 0) break; }
        }
    }

    private static void PrivateDirectory(string path, bool existing)
    {
        Profile.RejectLink(path);
        if (!existing) Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The directory is rejected if it is missing or grants any group or other permission bit.
        if (!Directory.Exists(path) || (File.GetUnixFileMode(path) & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
            throw new IOException("Недоступна личная папка сеанса.");
    }

    /// <summary>
    /// Arguments go through ArgumentList with no shell; both output streams are read asynchronously
    /// so a full pipe cannot block the child before it exits.
    /// </summary>
    private static void Command(string executable, params string[] arguments)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(6000)) { process.Kill(); throw new IOException("Подготовка буфера файлов заняла слишком много времени."); }
        if (process.ExitCode != 0) throw new IOException("Не удалось подготовить буфер файлов. Используйте окно «Передать файлы».");
        Task.WaitAll(output, error);
    }

    /// <summary>systemd-run applies one parser: encode the complete executable word before adding it.</summary>
    private static string UnitArgument(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("%", "%%").Replace("$", "$$") + "\"";
    /// <summary>
    /// Asks the helper for the runtime directory and accepts one line of at most 256 characters
    /// that begins with /run/user/ followed by the uid.
    /// </summary>
    private static string RuntimeDirectory(uint uid)
    {
        string helper = Path.Combine(AppContext.BaseDirectory, "clipboard-files.py"); Profile.RejectLink(helper);
        var start = new ProcessStartInfo("/usr/bin/python3") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (string argument in new[] { "-I", helper, "--runtime-directory" }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(4000)) { process.Kill(); throw new IOException("Недоступна личная папка сеанса."); }
        Task.WaitAll(output, error);
        string result = output.Result.Trim();
        if (process.ExitCode != 0 || result.Length > 256 || !result.StartsWith("/run/user/" + uid, StringComparison.Ordinal) || result.Contains('\n') || result.Contains('\r'))
            throw new IOException("Недоступна личная папка сеанса.");
        return result;
    }

    /// <summary>
    /// Only the first call does work; teardown runs in the background, and every step ignores
    /// IOException so that one failure does not stop the rest.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        listener?.Dispose();
        Task.Run(() =>
        {
            try { Command("/usr/bin/systemctl", "--user", "stop", unit + ".service"); } catch (IOException) { }
            try { File.Delete(socketPath); } catch (IOException) { }
            foreach (string value in new[] { Path.Combine(root, "ready"), Path.Combine(root, "view.json") }) try { File.Delete(value); } catch (IOException) { }
            // Non-recursive deletes remove these directories only when they are empty; otherwise
            // the IOException is ignored and they remain.
            foreach (string value in new[] { Path.Combine(root, "files"), root }) try { Directory.Delete(value, false); } catch (IOException) { }
        });
    }
}
