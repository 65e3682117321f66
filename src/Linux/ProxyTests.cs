using System.Net;
using System.Net.Sockets;
using System.Text;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

/// <summary>
/// Self-test of the proxy paths against loopback fixtures; each result goes to check(passed, description).
/// </summary>
internal static class ProxyTests
{
    internal static void Run(Action<bool, string> check)
    {
        string request = "";
        bool opened = Loopback(server => { request = Header(server); server.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n")); },
            client => ProxyConnection.Tunnel(client, "relay.example", 443, "user", "pw"));
        check(opened && request.StartsWith("CONNECT relay.example:443 HTTP/1.1\r\n") && request.Contains("Proxy-Authorization: Basic dXNlcjpwdw==\r\n"), "HTTP CONNECT tunnel with credentials");
        check(!Loopback(server => { Header(server); server.Write(Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\n\r\n")); },
            client => ProxyConnection.Tunnel(client, "relay.example", 443)), "Proxy authentication demand refused");
        byte[] destination = Array.Empty<byte>();
        check(Loopback(server =>
        {
            var greeting = Read(server, 3); server.Write(new byte[] { 5, 2 });
            var login = Read(server, 2 + 1 + 2); Read(server, 1); server.Write(new byte[] { 1, 0 });
            var head = Read(server, 5); destination = Read(server, head[4] + 2);
            server.Write(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 80 });
        }, client => ProxyConnection.Socks5(client, "relay.example", 443, "ab", "x")) && Encoding.ASCII.GetString(destination, 0, 13) == "relay.example"
            && destination[13] == 1 && destination[14] == 0xBB, "SOCKS5 sends the name, not a resolved address");
        check(DesktopProxy.Select(new[] { "direct://" }) == null && DesktopProxy.Select(new[] { "socks5://proxy.example:1080" })!.Port == 1080, "System proxy answers parsed");
        check(Throws(() => DesktopProxy.Select(new[] { "http://user:secret@proxy.example:3128" })) && Throws(() => DesktopProxy.Select(new[] { "ftp://proxy.example:21" })), "System proxy with credentials or unknown type refused");
        check(Throws(() => new ProxyOptions { Mode = "manual", Host = "" }.Validate()) && Throws(() => new ProxyOptions { Mode = "manual", Host = "proxy\r\nX", Port = 8080 }.Validate()), "Manual proxy needs a clean host");
        var lab = new TlsRoute("127.0.0.1", 21116, "/id");
        var fallback = new TlsRoute("relay.example", 443, "/id", null, false);
        var production = new TlsRoute("relay.example", 21116, "/id", null, false, false, fallback);
        var manual = new ProxyOptions { Mode = "manual", Kind = "socks5", Host = "proxy.example", Port = 1080 };
        check(WindowsProxy.Resolve(lab, manual) == null && WindowsProxy.Resolve(production, manual)!.ToString() == "socks5://proxy.example:1080/", "Manual proxy used only outside the laboratory");
        var saved = WindowsProxy.Options;
        try { WindowsProxy.SetOptions(new ProxyOptions { Mode = "direct", HttpsOnly = true });
            check(WindowsProxy.PreferHttps(production) == fallback && WindowsProxy.PreferHttps(lab) == lab, "HTTPS-only mode moves to port 443 outside the laboratory"); }
        finally { WindowsProxy.SetOptions(saved); }
    }
    static bool Throws(Action action) { try { action(); return false; } catch (Exception exception) when (exception is ArgumentException or IOException) { return true; } }
    static string Header(Stream stream) { var text = new StringBuilder(); while (!text.ToString().EndsWith("\r\n\r\n")) text.Append((char)stream.ReadByte()); return text.ToString(); }
    static byte[] Read(Stream stream, int count) { var value = new byte[count]; stream.ReadExactly(value); return value; }
    /// <summary>Runs the fixture on one end of a loopback connection; true when the client side did not throw.</summary>
    static bool Loopback(Action<Stream> server, Action<Stream> client)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        using var near = new TcpClient(); near.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var far = listener.AcceptTcpClient();
        near.ReceiveTimeout = far.ReceiveTimeout = 3000;
        var fixture = Task.Run(() => server(far.GetStream()));
        try { client(near.GetStream()); return true; } catch (IOException) { return false; }
        finally { fixture.Wait(3000); }
    }
}
