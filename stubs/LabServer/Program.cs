// Stands in for the program's servers on 127.0.0.1: one TLS listener (rendezvous upgrade, account API, content feed) and the plain-TCP traversal port.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Math.EC.Rfc8032;
using SoldeLin.Compatibility;

static class Lab
{
    public const int TlsPort = 21116, DirectPort = 21118;
    public const string ContentPath = "/content/v1/feed";
    public static X509Certificate2 Certificate;
    public static string Pin;
    public static byte[] RootSeed, RootPublic, ContentSeed, ContentPublic;
    static byte[] contentBody;

    static int Main()
    {
        string dir = AppContext.BaseDirectory;
        Certificate = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "lab-cert.pem"));
        // On Linux an ephemeral PEM key works for SslStream; reload as PKCS#12 anyway for a persisted handle.
        Certificate = X509CertificateLoader.LoadPkcs12(Certificate.Export(X509ContentType.Pkcs12), null);
        Pin = Convert.ToHexString(SHA256.HashData(Certificate.RawData)).ToLowerInvariant();
        foreach (var line in File.ReadAllLines(Path.Combine(dir, "lab-seeds.txt")))
        {
            var part = line.Split(' ', 2);
            if (part[0] == "root") RootSeed = Convert.FromBase64String(part[1]);
            if (part[0] == "content") ContentSeed = Convert.FromBase64String(part[1]);
        }
        RootPublic = PublicKey(RootSeed); ContentPublic = PublicKey(ContentSeed);
        contentBody = ContentEnvelope();
        var tls = new TcpListener(IPAddress.Loopback, TlsPort); tls.Start(64);
        var direct = new TcpListener(IPAddress.Loopback, DirectPort); direct.Start(16);
        Accept(tls, Serve); Accept(direct, Rendezvous.Traversal);
        string fixture = Account.WriteFixture();
        Console.WriteLine($"pin={Pin} root={Convert.ToBase64String(RootPublic)} content={Convert.ToHexString(ContentPublic).ToLowerInvariant()}");
        Console.WriteLine($"LAB SERVER READY tls=127.0.0.1:{TlsPort} direct=127.0.0.1:{DirectPort} fixture={fixture}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static void Accept(TcpListener listener, Action<TcpClient> handler)
    {
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => { try { using (client) handler(client); } catch (Exception e) when (e is not (IOException or EndOfStreamException or ObjectDisposedException)) { Log("connection: " + e.GetType().Name + " " + e.Message); } catch { } }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    public static void Log(string text) { lock (Console.Out) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + text); }

    public static byte[] PublicKey(byte[] seed) { var pk = new byte[32]; Ed25519.GeneratePublicKey(seed, 0, pk, 0); return pk; }
    public static byte[] Detached(byte[] seed, byte[] message) { var sig = new byte[64]; Ed25519.Sign(seed, 0, message, 0, message.Length, sig, 0); return sig; }
    /// <summary>Combined form the client verifies: 64-byte signature followed by the message.</summary>
    public static byte[] Signed(byte[] seed, byte[] message) => [.. Detached(seed, message), .. message];
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature) =>
        publicKey?.Length == 32 && signature?.Length == 64 && Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);

    /// <summary>One TLS connection: the request head decides the role.</summary>
    static void Serve(TcpClient client)
    {
        client.NoDelay = true;
        var remote = (IPEndPoint)client.Client.RemoteEndPoint;
        using var ssl = new SslStream(client.GetStream(), false);
        ssl.ReadTimeout = ssl.WriteTimeout = 10000;
        ssl.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12 | SslProtocols.Tls13, false);
        var lines = Head(ssl).Split("\r\n");
        var request = lines[0].Split(' ');
        if (request.Length != 3) return;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1)) { int colon = line.IndexOf(':'); if (colon > 0) headers[line[..colon]] = line[(colon + 1)..].Trim(); }
        string method = request[0], path = request[1];
        if (method == "GET" && headers.TryGetValue("Upgrade", out var upgrade) && upgrade.Equals("soldelin-v1", StringComparison.OrdinalIgnoreCase))
        {
            ssl.Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nConnection: Upgrade\r\nUpgrade: soldelin-v1\r\n\r\n"));
            ssl.Flush();
            Rendezvous.Serve(path, new Conn(ssl, remote));
        }
        else if (method == "POST" && path.StartsWith(Account.Prefix, StringComparison.Ordinal))
        {
            int length = headers.TryGetValue("Content-Length", out var text) && int.TryParse(text, out var n) && n is >= 0 and <= 65536 ? n : -1;
            if (length < 0) { Http(ssl, 411, "text/plain", "length required"u8.ToArray()); return; }
            byte[] body = Wire.ReadExact(ssl, length);
            headers.TryGetValue("Authorization", out var auth);
            string token = auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : null;
            var (status, reply) = Account.Handle(path[Account.Prefix.Length..], body, token);
            Http(ssl, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(reply.ToJsonString()));
        }
        else if (method == "GET" && path == ContentPath) Http(ssl, 200, "application/json", contentBody);
        else Http(ssl, 404, "text/plain", "not found"u8.ToArray());
    }

    /// <summary>Request head up to the blank line, read byte by byte so no body bytes are taken.</summary>
    static string Head(Stream input)
    {
        var head = new List<byte>();
        while (head.Count < 8192)
        {
            int b = input.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            head.Add((byte)b);
            int n = head.Count;
            if (n >= 4 && head[n - 4] == 13 && head[n - 3] == 10 && head[n - 2] == 13 && head[n - 1] == 10)
                return Encoding.ASCII.GetString(head.ToArray(), 0, n - 4);
        }
        throw new InvalidDataException("Request head limit");
    }

    static void Http(Stream output, int status, string type, byte[] body)
    {
        string reason = status switch { 200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", 409 => "Conflict", 411 => "Length Required", _ => "Service Unavailable" };
        output.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n"));
        output.Write(body);
        output.Flush();
    }

    /// <summary>Signed content publication, built once; the revision is the start time so it rises across restarts.</summary>
    static byte[] ContentEnvelope()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var content = new JsonObject
        {
            ["purpose"] = "soldelin-client-content-v1", ["revision"] = now, ["expires"] = now + 30 * 86400,
            ["slots"] = new JsonObject { ["right"] = new JsonObject { ["title"] = "Лабораторный сервер", ["text"] = "Объявление лабораторного сервера: все службы работают на этом компьютере.", ["action"] = "account", ["image"] = "" } },
            ["news"] = new JsonObject { ["title"] = "Новости", ["text"] = "Лабораторная публикация, подписанная ключом содержимого.", ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd") },
        };
        var signed = Signed(ContentSeed, Encoding.UTF8.GetBytes(content.ToJsonString()));
        return Encoding.UTF8.GetBytes(new JsonObject { ["signed"] = Convert.ToBase64String(signed) }.ToJsonString());
    }
}

/// <summary>One framed connection; writes are serialised because heartbeat replies and pushed invitations race.</summary>
sealed class Conn(Stream stream, IPEndPoint remote)
{
    public readonly Stream Stream = stream;
    public readonly IPEndPoint Remote = remote;
    readonly object gate = new();
    public void Send(Wire.Writer message) { var data = message.ToArray(); lock (gate) Wire.WriteFrame(Stream, data); }
    public Wire.Reader Read(int maximum = 65536) => new(Wire.ReadFrame(Stream, maximum));
    public void Close() { try { Stream.Dispose(); } catch { } }
}
