// Stands in for the registrar (ID issue, host registration, invitations), directory, relay, presence and direct-traversal servers.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SoldeLin.Compatibility;
using Writer = SoldeLin.Compatibility.Wire.Writer;

static class Rendezvous
{
    public const string IdPath = "/connect/v1/id", PresencePath = "/connect/v1/presence", RelayPath = "/connect/v1/relay", RelayName = "lab";
    sealed class Host { public string Id; public byte[] Uuid, Key; public Conn Channel; public DateTime Beat; }
    sealed class Waiting { public Conn Side; public Conn Partner; public readonly ManualResetEventSlim Paired = new(); }
    static readonly object gate = new();
    static readonly Dictionary<string, Host> hosts = new();
    static readonly Dictionary<string, string> issued = new();
    static readonly Dictionary<string, Waiting> waiting = new();
    static readonly HashSet<string> pairedSessions = new();
    static readonly Dictionary<string, TaskCompletionSource<byte[]>> directQueries = new();
    static string RootText => Convert.ToBase64String(Lab.RootPublic);

    static bool ValidId(string id) => id.Length is >= 6 and <= 16 && id.All(c => c is >= '0' and <= '9');
    static bool ValidSession(string s) => s.Length is >= 1 and <= 128 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Host key, if registered with a live channel (online for presence: a heartbeat in the last 30 s).</summary>
    public static byte[] OnlineKey(string id, bool fresh = false)
    {
        lock (gate) return hosts.TryGetValue(id, out var h) && h.Channel != null && (!fresh || DateTime.UtcNow - h.Beat < TimeSpan.FromSeconds(30)) ? h.Key : null;
    }
    /// <summary>Known (uuid, key) of an ID, live or not; used by the account API's device check.</summary>
    public static bool Known(string id, byte[] key) { lock (gate) return hosts.TryGetValue(id, out var h) && h.Key.AsSpan().SequenceEqual(key); }

    /// <summary>ID certificate: registrar-signed {1:id, 2:device key}.</summary>
    static byte[] Certificate(string id, byte[] key) => Lab.Signed(Lab.RootSeed, new Writer().Text(1, id).Bytes(2, key).ToArray());

    public static void Serve(string path, Conn c)
    {
        if (path == RelayPath) { Relay(c); return; }
        var m = c.Read();
        if (path == PresencePath && m.Has(23)) Presence(c, m);
        else if (path != IdPath) return;
        else if (m.Has(64) || m.Has(15)) Registrar(c, m);
        else if (m.Has(8)) Lookup(c, m);
        else if (m.Has(18)) RelayRequest(c, m);
        else if (m.Has(13)) LocalAddress(m);
        // 19 (host acknowledgement) and 10 need no answer.
    }

    static void Registrar(Conn c, Wire.Reader m)
    {
        c.Stream.ReadTimeout = 60000;
        if (m.Has(64))
        {
            m.Unique(64, 2); var ask = m.Child(64); ask.Unique(1, 2); ask.Unique(2, 2);
            byte[] uuid = ask.Bytes(1), key = ask.Bytes(2), challenge = RandomNumberGenerator.GetBytes(32);
            if (uuid.Length is < 16 or > 128 || key.Length != 32) throw new InvalidDataException("ID request");
            c.Send(new Writer().Message(65, new Writer().Bytes(1, challenge)));
            var proof = c.Read(); proof.Unique(66, 2);
            string context = "soldelin-id-issue-v1:" + Convert.ToBase64String([.. challenge, .. uuid, .. key]);
            if (!Lab.Verify(key, Encoding.UTF8.GetBytes(context), proof.Bytes(66))) { c.Send(new Writer().Message(67, new Writer().Text(2, "proof"))); return; }
            string id;
            lock (gate)
            {
                // The same installation (uuid, key) always gets the same ID back.
                string tag = Convert.ToHexString(uuid) + Convert.ToHexString(key);
                if (!issued.TryGetValue(tag, out id))
                {
                    do id = RandomNumberGenerator.GetInt32(1000000, 10000000).ToString(); while (hosts.ContainsKey(id));
                    issued[tag] = id;
                    hosts[id] = new Host { Id = id, Uuid = uuid, Key = key };
                }
            }
            Lab.Log("issued ID " + id);
            c.Send(new Writer().Message(67, new Writer().Text(1, id)));
            m = c.Read();
        }
        Host host = null;
        try
        {
            while (true)
            {
                if (m.Has(15))
                {
                    m.Unique(15, 2); var r = m.Child(15); r.Unique(1, 2); r.Unique(2, 2); r.Unique(3, 2);
                    string id = r.Text(1); byte[] uuid = r.Bytes(2), key = r.Bytes(3);
                    bool accepted = ValidId(id) && key.Length == 32 && uuid.Length is >= 16 and <= 128;
                    Conn old = null;
                    lock (gate)
                    {
                        hosts.TryGetValue(id, out var known);
                        bool same = known != null && known.Key.AsSpan().SequenceEqual(key) && known.Uuid.AsSpan().SequenceEqual(uuid);
                        // Another installation may take an ID only while it is offline (laboratory rebinding).
                        if (accepted && known != null && !same && known.Channel != null) accepted = false;
                        if (accepted)
                        {
                            if (known == null || !same) hosts[id] = known = new Host { Id = id, Uuid = uuid, Key = key };
                            old = known.Channel == c ? null : known.Channel;
                            known.Channel = c; known.Beat = DateTime.UtcNow; host = known;
                        }
                    }
                    old?.Close();
                    Lab.Log((accepted ? "registered " : "refused ") + id);
                    c.Send(new Writer().Message(16, accepted ? new Writer() : new Writer().Number(1, 1)));
                    if (!accepted) return;
                }
                else if (m.Has(6) && host != null)
                {
                    m.Unique(6, 2);
                    if (m.Child(6).Text(1) != host.Id) return;
                    lock (gate) host.Beat = DateTime.UtcNow;
                    c.Send(new Writer().Message(7, new Writer()));
                }
                m = c.Read();
            }
        }
        finally
        {
            lock (gate) if (host != null && host.Channel == c) host.Channel = null;
            if (host != null) Lab.Log("offline " + host.Id);
        }
    }

    /// <summary>Pushes a message to a host's registrar channel; false when it is offline.</summary>
    static bool Push(string id, Writer message)
    {
        Conn channel;
        lock (gate) channel = hosts.TryGetValue(id, out var h) ? h.Channel : null;
        if (channel == null) return false;
        try { channel.Send(message); return true; } catch { channel.Close(); return false; }
    }

    static void Lookup(Conn c, Wire.Reader m)
    {
        m.Unique(8, 2); var q = m.Child(8); q.Unique(1, 2);
        string id = q.Text(1);
        byte[] key = q.Text(3) == RootText ? OnlineKey(id) : null;
        // Regular form; 5:2 tells the traversal path there is no direct candidate here.
        c.Send(new Writer().Message(11, key == null ? new Writer() :
            new Writer().Text(1, RelayName).Bytes(2, Certificate(id, key)).Text(4, RelayName).Number(5, 2)));
    }

    static void RelayRequest(Conn c, Wire.Reader m)
    {
        m.Unique(18, 2); var q = m.Child(18); q.Unique(1, 2); q.Unique(2, 2); q.Unique(4, 2);
        string id = q.Text(1), session = q.Text(2), relay = q.Text(4), refusal = null;
        if (!ValidSession(session)) refusal = "session";
        else if (relay != RelayName) refusal = "relay";
        else if (!Push(id, new Writer().Message(18, new Writer().Text(2, session).Text(3, c.Remote.ToString()).Text(4, relay)))) refusal = "offline";
        Lab.Log("relay request for " + id + (refusal == null ? " forwarded" : " refused: " + refusal));
        c.Send(new Writer().Message(19, refusal == null ? new Writer() : new Writer().Text(6, refusal)));
    }

    /// <summary>Pairs two connections by session and copies bytes both ways; sends nothing of its own.</summary>
    static void Relay(Conn c)
    {
        c.Stream.ReadTimeout = 30000;
        var m = c.Read(); m.Unique(18, 2); var hello = m.Child(18); hello.Unique(2, 2); hello.Unique(6, 2);
        string session = hello.Text(2);
        if (!ValidSession(session) || hello.Text(6) != RootText) return;
        Waiting w; Conn partner = null;
        lock (gate)
        {
            if (pairedSessions.Contains(session)) return;
            if (waiting.TryGetValue(session, out w)) { waiting.Remove(session); pairedSessions.Add(session); w.Partner = c; partner = w.Side; w.Paired.Set(); }
            else waiting[session] = w = new Waiting { Side = c };
        }
        if (partner == null)
        {
            if (!w.Paired.Wait(30000)) { lock (gate) if (waiting.TryGetValue(session, out var x) && x == w) waiting.Remove(session); return; }
            partner = w.Partner;
            Lab.Log("relay paired " + session);
        }
        c.Stream.ReadTimeout = Timeout.Infinite;
        // Each side's thread copies what it receives to the partner; either end closes both.
        try { c.Stream.CopyTo(partner.Stream); } catch { }
        finally { c.Close(); partner.Close(); }
    }

    static void Presence(Conn c, Wire.Reader m)
    {
        m.Unique(23, 2);
        var ids = m.Child(23).Fields.Where(f => f.Id == 2).Select(f => Encoding.UTF8.GetString(f.Data)).ToArray();
        if (ids.Length is < 1 or > 128 || !ids.All(ValidId)) return;
        var bits = new byte[(ids.Length + 7) / 8];
        for (int i = 0; i < ids.Length; i++) if (OnlineKey(ids[i], true) != null) bits[i / 8] |= (byte)(0x80 >> i % 8);
        c.Send(new Writer().Message(24, new Writer().Bytes(1, bits)));
    }

    /// <summary>Plain-TCP traversal port, LAN-style flow: ask the host for a listener, hand its address to the viewer.</summary>
    public static void Traversal(TcpClient client)
    {
        client.NoDelay = true;
        var stream = client.GetStream(); stream.ReadTimeout = stream.WriteTimeout = 5000;
        var c = new Conn(stream, (IPEndPoint)client.Client.RemoteEndPoint);
        var m = c.Read(); m.Unique(8, 2); var q = m.Child(8); q.Unique(1, 2);
        string id = q.Text(1);
        byte[] key = q.Text(3) == RootText ? OnlineKey(id) : null, hostAddress = null;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        if (key != null)
        {
            byte[] viewer = Encode(new IPEndPoint(c.Remote.Address.MapToIPv4(), c.Remote.Port));
            string tag = Convert.ToHexString(viewer);
            var answer = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (gate) directQueries[tag] = answer;
            try
            {
                // The viewer reads with a 1400 ms limit, so the host gets 1300 ms to publish its listener.
                if (Push(id, new Writer().Message(12, new Writer().Bytes(1, viewer).Text(2, RelayName))) && answer.Task.Wait(1300))
                    hostAddress = answer.Task.Result;
            }
            finally { lock (gate) directQueries.Remove(tag); }
        }
        Lab.Log("direct query for " + id + (hostAddress == null ? ": no candidate" : $": host listener sent after {watch.ElapsedMilliseconds} ms"));
        c.Send(new Writer().Message(11, hostAddress == null ? new Writer() :
            new Writer().Bytes(1, hostAddress).Bytes(2, Certificate(id, key)).Text(4, RelayName).Number(5, 0)));
    }

    /// <summary>Host's 13: its listener address for a pending traversal query.</summary>
    static void LocalAddress(Wire.Reader m)
    {
        m.Unique(13, 2); var r = m.Child(13); r.Unique(1, 2); r.Unique(2, 2);
        TaskCompletionSource<byte[]> pending;
        lock (gate) directQueries.TryGetValue(Convert.ToHexString(r.Bytes(1)), out pending);
        pending?.TrySetResult(r.Bytes(2));
    }

    /// <summary>Masked IPv4 candidate: 17-bit port+mask, 32-bit mask, 33-bit address+mask, LSB first, trailing zeros trimmed.</summary>
    static byte[] Encode(IPEndPoint endpoint)
    {
        byte[] ip = endpoint.Address.GetAddressBytes(), result = new byte[11];
        uint mask = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));
        void Put(int offset, int count, ulong value) { for (int i = 0; i < count; i++) if ((value >> i & 1) != 0) result[(offset + i) / 8] |= (byte)(1 << (offset + i) % 8); }
        Put(0, 17, (ulong)endpoint.Port + (mask & 65535));
        Put(17, 32, mask);
        Put(49, 33, (ulong)(uint)(ip[0] | ip[1] << 8 | ip[2] << 16 | ip[3] << 24) + mask);
        int length = result.Length;
        while (length > 1 && result[length - 1] == 0) length--;
        return result[..length];
    }
}
