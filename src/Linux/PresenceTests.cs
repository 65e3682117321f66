using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

/// <summary>
/// Self-test of presence: the client against a loopback TLS fixture, the presence keys of
/// client.json, and LinuxPresence merging clusters through an injected query.
/// </summary>
internal static class PresenceTests
{
    internal static void Run(Action<bool, string> check)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback); request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddHours(1));
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string[] asked = Array.Empty<string>();
        // The fixture reports every ID that ends in an odd digit as online.
        var server = Task.Run(() =>
        {
            using var socket = listener.AcceptTcpClient();
            using var secure = new SslStream(socket.GetStream());
            secure.AuthenticateAsServer(certificate);
            var header = new StringBuilder(); while (!header.ToString().EndsWith("\r\n\r\n")) header.Append((char)secure.ReadByte());
            secure.Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nConnection: Upgrade\r\nUpgrade: soldelin-v1\r\n\r\n"));
            var query = new Wire.Reader(Wire.ReadFrame(secure)).Child(23);
            asked = query.Fields.Where(field => field.Id == 2).Select(field => Encoding.UTF8.GetString(field.Data)).ToArray();
            var bits = new byte[(asked.Length + 7) / 8];
            for (int i = 0; i < asked.Length; i++) if ((asked[i][^1] - '0') % 2 == 1) bits[i / 8] |= (byte)(0x80 >> (i % 8));
            Wire.WriteFrame(secure, new Wire.Writer().Message(24, new Wire.Writer().Bytes(1, bits)).ToArray());
            secure.ReadByte();
        });
        var pin = Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant();
        var ids = new[] { "735601101", "735601102", "735601103", "735601104", "735601105", "735601106", "735601107", "735601108", "735601109" };
        var states = PresenceClient.Query(new TlsRoute("127.0.0.1", port, "/connect/v1/presence", pin), new byte[32], "735601100", ids);
        server.Wait(5000);
        check(asked.SequenceEqual(ids) && states.Select((online, i) => online == (i % 2 == 0)).All(x => x), "Presence bitmap read most significant bit first across bytes");
        string json = "{\"clusters\":[{\"host\":\"127.0.0.1\",\"port\":21116,\"laboratory\":true,\"registration\":\"/id\",\"directory\":\"/id\",\"presence\":\"/presence\",\"root\":\""
            + Convert.ToBase64String(new byte[32]) + "\",\"relays\":{\"lab\":{\"host\":\"127.0.0.1\",\"port\":21117,\"path\":\"/relay\"}}}]}";
        var config = ConnectionConfig.Parse(Encoding.UTF8.GetBytes(json));
        check(config.PresenceEndpoints.Count == 1 && config.PresenceEndpoints[0].Route.Path == "/presence", "Presence endpoint read from the cluster");
        var endpoints = new[] { new PresenceEndpoint { Route = config.PresenceEndpoints[0].Route }, new PresenceEndpoint { Route = config.PresenceEndpoints[0].Route } };
        int calls = 0;
        using var changed = new ManualResetEventSlim();
        using var presence = new LinuxPresence(endpoints, () => "735601100", (endpoint, own, batch) =>
        {
            // The second cluster fails; the first one still decides.
            if (Interlocked.Increment(ref calls) % 2 == 0) throw new IOException("Presence fixture offline");
            return batch.Select(id => id == "735601101").ToArray();
        }, 60000);
        presence.Changed += changed.Set;
        presence.SetContacts(new[] { "735601101", "735601102", "not-an-id" });
        presence.SetVisible(true);
        presence.Start();
        check(changed.Wait(5000) && presence.State("735601101") == true && presence.State("735601102") == false && presence.State("735601103") == null, "Presence merges clusters and tolerates one failing");
    }
}
