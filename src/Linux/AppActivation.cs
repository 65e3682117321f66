/*
 * Lets a second launch bring an already running window to the front through a Unix domain socket
 * named activate.sock in the profile directory. The constructor binds and listens, and a
 * background thread accepts connections and treats a single 'A' byte as an activation request.
 * TryActivate is the client side that sends that byte. A request that arrives before Bind supplies
 * a callback is remembered and replayed once the callback is bound.
 */
using System.Net.Sockets;

namespace SoldeLin.Linux;

public sealed class AppActivation : IDisposable
{
    private readonly string path;
    private readonly Socket listener;
    private readonly Thread worker;
    private readonly object gate = new();
    private Action? requested;
    private bool pending;
    private bool closed;

    public AppActivation(string profile)
    {
        path = Path.Combine(profile, "activate.sock");
        // Rejects a profile whose socket path is longer than 100 UTF-8 bytes before any socket
        // work starts.
        if (System.Text.Encoding.UTF8.GetByteCount(path) > 100)
            throw new IOException("Слишком длинный путь профиля для активации окна.");
        Profile.RejectLink(path);
        // An existing file at the socket path would make Bind fail, so it is deleted first.
        if (File.Exists(path)) File.Delete(path);
        listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            listener.Bind(new UnixDomainSocketEndPoint(path));
            // Limits the socket file to owner read and write.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            listener.Listen(4);
        }
        catch
        {
            listener.Dispose();
            throw;
        }
        worker = new Thread(Listen) { IsBackground = true, Name = "Window activation" };
        worker.Start();
    }

    private void Listen()
    {
        while (!closed)
        {
            try
            {
                using var client = listener.Accept();
                client.ReceiveTimeout = 500;
                var query = new byte[2];
                // A request counts only when one receive returns exactly the single byte 'A';
                // anything else closes the connection without action, and a wait longer than 500
                // ms throws.
                if (client.Receive(query) != 1 || query[0] != (byte)'A') continue;
                Action? action;
                lock (gate)
                {
                    action = requested;
                    // With no callback yet, the request is kept for Bind; a bound callback runs
                    // outside the lock on this worker thread.
                    if (action == null) pending = true;
                }
                action?.Invoke();
            }
            catch (SocketException)
            {
                // Receive timeouts and other socket errors continue the loop, except after
                // Dispose.
                if (closed) break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    public void Bind(Action callback)
    {
        bool run;
        lock (gate)
        {
            requested = callback;
            run = pending;
            pending = false;
        }
        // Replays at most one missed request, on the caller's thread.
        if (run) callback();
    }

    public static bool TryActivate(string profile)
    {
        try
        {
            Profile.RejectLink(profile);
            var path = Path.Combine(profile, "activate.sock");
            Profile.RejectLink(path);
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            client.SendTimeout = 500;
            // Gives up after 750 ms if nothing accepts the connection; true means only that the
            // byte was sent.
            if (!client.ConnectAsync(new UnixDomainSocketEndPoint(path)).Wait(750)) return false;
            client.Send([(byte)'A']);
            return true;
        }
        catch (Exception exception) when (exception is IOException or SocketException
            or AggregateException or ArgumentException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (closed) return;
        closed = true;
        // Disposing the listener makes the blocked Accept throw, which ends the worker loop before
        // the join.
        listener.Dispose();
        worker.Join(1000);
        Profile.RejectLink(path);
        if (File.Exists(path)) File.Delete(path);
    }
}
