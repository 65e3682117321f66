/*
 * Keeps one device's lasting identity: a numeric ID, an original ID, a random UUID and a 32-byte
 * Ed25519 seed, stored per user under DPAPI in identity.dpapi and used to sign reports and proofs.
 * DirectoryClient asks a directory server over a TlsChannel for a peer's certificate and relay,
 * checks the certificate against the registrar key, and builds RelayTicket values, moving to
 * another relay when asked. RelayInvitation sends the acknowledgement for an incoming relay
 * request. AnnotationStore keeps at most one desktop annotation, limiting its rate and lifetime,
 * and hands out AnnotationSnapshot values whose revision goes up on every change so that readers
 * can spot updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SoldeLin.Compatibility;

/// <summary>
/// identityGate guards the two IDs, the closed flag and every use of the seed in export and
/// signing; Uuid, PublicKey and Seed check closed without taking it.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    private string currentId, originalId;
    /// <summary>
    /// Null for test instances and for the short-lived instance built in LoadOrCreate; ApplyPlan
    /// writes to disk only when a path is set.
    /// </summary>
    private readonly string storage;
    private readonly byte[] uuid, seed;
    private bool closed;
    private readonly object identityGate = new();
    public string Id
    {
        get { lock (identityGate) return currentId; }
    }
    public string OriginalId
    {
        get { lock (identityGate) return originalId; }
    }
    public byte[] Uuid
    {
        get
        {
            if (closed) throw new ObjectDisposedException(nameof(DeviceIdentity));
            return (byte[])uuid.Clone();
        }
    }
    public byte[] PublicKey
    {
        get
        {
            if (closed) throw new ObjectDisposedException(nameof(DeviceIdentity));
            // Derived from the seed on each read, so nothing extra is kept in memory.
            return Crypto.PublicSigningKey(seed);
        }
    }
    internal byte[] Seed
    {
        get
        {
            if (closed) throw new ObjectDisposedException(nameof(DeviceIdentity));
            return (byte[])seed.Clone();
        }
    }
    private DeviceIdentity(string id, byte[] uuid, byte[] seed, string original = null, string storage = null)
    {
        currentId = id;
        // A null or empty original falls back to the current ID.
        originalId = string.IsNullOrEmpty(original) ? id : original;
        this.storage = storage;
        this.uuid = uuid;
        this.seed = seed;
    }

    /// <summary>
    /// Has no storage path, so a later ApplyPlan changes only memory.
    /// </summary>
    public static DeviceIdentity CreateForTest(string id)
    {
        if (!IdentityMessage.ValidId(id)) throw new ArgumentException("ID");
        return new DeviceIdentity(id, Crypto.Random(16), Crypto.Random(32));
    }
    public static DeviceIdentity LoadOrCreate(string profileDirectory, bool serverIssued = false)
    {
        if (string.IsNullOrEmpty(profileDirectory)) throw new ArgumentException("Separate profile required");
        Directory.CreateDirectory(profileDirectory);
        string path = Path.Combine(profileDirectory, "identity.dpapi");
        // An existing file always wins: serverIssued is ignored and no new keys are made.
        if (File.Exists(path)) return Load(path);
        // With serverIssued the ID stays empty and is stored empty in fields 1 and 4, a pair that
        // Load accepts only when both are empty.
        string id = "";
        if (!serverIssued)
            do
            {
                byte[] bytes = Crypto.Random(8);
                ulong raw = BitConverter.ToUInt64(bytes, 0);
                // Gives a nine-digit ID from 100000000 to 999999999; for example raw 1000000005
                // leaves 100000005 after the modulo, so the ID is 200000005.
                id = (100000000UL + raw % 900000000UL).ToString(CultureInfo.InvariantCulture);
                Crypto.Clear(bytes);
            } while (PersonalIdRules.Reserved(id));
        // The disposal clears this instance's seed and UUID once the file is written; the caller
        // gets the copy reloaded from disk, which carries the storage path.
        using (DeviceIdentity created = new DeviceIdentity(id, Crypto.Random(16), Crypto.Random(32)))
        {
            // Record layout shared with Load, ExportForService and ApplyPlan: 1 ID, 2 UUID, 3
            // seed, 4 original ID, which equals the ID when first created.
            byte[] plain = new Wire.Writer().Text(1, id).Bytes(2, created.uuid).Bytes(3, created.seed).Text(4, id).ToArray();
            byte[] protectedBytes = null;
            try
            {
                protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                try
                {
                    // CreateNew fails if another process made the file first; the catch below then
                    // keeps that file, so both callers end up loading the same identity.
                    using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(protectedBytes, 0, protectedBytes.Length);
                        stream.Flush(true);
                    }
                }
                catch (IOException)
                {
                    if (!File.Exists(path)) throw;
                }
            }
            finally
            {
                Crypto.Clear(plain);
                Crypto.Clear(protectedBytes);
            }
        }
        return Load(path);
    }
    public static DeviceIdentity LoadExisting(string profileDirectory)
    {
        if (string.IsNullOrEmpty(profileDirectory)) throw new ArgumentException("Existing profile required");
        // Only this path resolves the full directory and refuses a file that is a reparse point.
        string path = Path.Combine(Path.GetFullPath(profileDirectory), "identity.dpapi");
        if (!File.Exists(path)) throw new FileNotFoundException("Existing identity is required");
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Identity redirect");
        return Load(path);
    }
    private static DeviceIdentity Load(string path)
    {
        byte[] plain = null, encrypted = null;
        try
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The 16 to 4096 byte limit is checked before the buffer is allocated.
                if (stream.Length < 16 || stream.Length > 4096) throw new CryptographicException("Identity storage size");
                encrypted = new byte[(int)stream.Length];
                int offset = 0;
                // Read may return fewer bytes than asked, so the loop goes on until the buffer is
                // full and treats zero bytes as a truncated file.
                while (offset < encrypted.Length)
                {
                    int count = stream.Read(encrypted, offset, encrypted.Length - offset);
                    if (count == 0) throw new EndOfStreamException();
                    offset += count;
                }
                // A byte beyond the length taken at open means the file grew while being read.
                if (stream.ReadByte() != -1) throw new InvalidDataException("Identity changed during read");
            }
            plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            Wire.Reader reader = new Wire.Reader(plain);
            reader.Unique(1, 2); reader.Unique(2, 2); reader.Unique(3, 2);
            string id = reader.Text(1), original = reader.Text(4);
            // An empty ID is allowed only with an empty original; the UUID must be 16 to 128 bytes
            // and the seed exactly 32.
            if ((id.Length == 0 ? original.Length != 0 : !IdentityMessage.ValidId(id)) ||
                reader.Bytes(2).Length < 16 || reader.Bytes(2).Length > 128 || reader.Bytes(3).Length != 32)
                throw new CryptographicException("Invalid identity storage");
            if (original.Length > 0 && !IdentityMessage.ValidId(original)) throw new CryptographicException("Original identity storage");
            // An empty original becomes the ID in the constructor.
            return new DeviceIdentity(id, reader.Bytes(2), reader.Bytes(3), original, path);
        }
        finally
        {
            Crypto.Clear(plain);
            Crypto.Clear(encrypted);
        }
    }
    public byte[] ExportForService()
    {
        lock (identityGate)
        {
            if (closed) throw new ObjectDisposedException(nameof(DeviceIdentity));
            // The result holds the seed unencrypted in the same layout as the stored record;
            // reading Id and OriginalId here takes identityGate again, which the lock allows
            // because it is re-entrant.
            return new Wire.Writer().Text(1, Id).Bytes(2, uuid).Bytes(3, seed).Text(4, OriginalId).ToArray();
        }
    }

    /// <summary>
    /// Checks a record made by ExportForService and stores those same bytes under DPAPI, so Load
    /// can read them. Unlike Load, it needs both IDs valid unless both are empty.
    /// </summary>
    public static void ImportForService(string profile, byte[] transfer)
    {
        if (transfer == null || transfer.Length < 32 || transfer.Length > 4096) throw new InvalidDataException("Service identity bounds");
        Wire.Reader reader = new Wire.Reader(transfer);
        foreach (int field in new[] { 1, 2, 3, 4 })
            reader.Unique(field, 2);
        string id = reader.Text(1), original = reader.Text(4);
        if (((id.Length != 0 || original.Length != 0) && (!IdentityMessage.ValidId(id) || !IdentityMessage.ValidId(original))) ||
             reader.Bytes(2).Length < 16 || reader.Bytes(2).Length > 128 || reader.Bytes(3).Length != 32)
            throw new InvalidDataException("Service identity fields");
        Directory.CreateDirectory(profile);
        string path = Path.Combine(profile, "identity.dpapi");
        // Never overwrites; if the file appears after this check, CreateNew below still fails.
        if (File.Exists(path)) throw new IOException("Service identity already exists");
        byte[] bytes = ProtectedData.Protect(transfer, null, DataProtectionScope.CurrentUser);
        try { using FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        finally { Crypto.Clear(bytes); }
    }
    public byte[] SignReport(byte[] payload)
    {
        // Payloads from empty up to 12288 bytes are accepted.
        if (payload == null || payload.Length > 12288) throw new ArgumentException("Report size");
        lock (identityGate)
        {
            if (closed) throw new ObjectDisposedException(nameof(DeviceIdentity));
            Ed25519Signer signer = new Ed25519Signer();
            // The seed is used directly as the Ed25519 private key, and the signature is 64 bytes.
            signer.Init(true, new Ed25519PrivateKeyParameters(seed, 0));
            signer.BlockUpdate(payload, 0, payload.Length);
            return signer.GenerateSignature();
        }
    }
    public byte[] SignProof(string text)
    {
        if (text == null || text.Length > 2048) throw new ArgumentException("Proof text");
        lock (identityGate)
        {
            if (closed) throw new ObjectDisposedException(nameof(DeviceIdentity));
            byte[] signature = Crypto.Sign(System.Text.Encoding.UTF8.GetBytes(text), seed);
            // Only the first 64 bytes of the Crypto.Sign result are returned, and the full buffer
            // is cleared.
            try { return Crypto.Slice(signature, 0, 64); }
            finally { Crypto.Clear(signature); }
        }
    }
    /// <summary>
    /// Writes the new IDs to a fresh temporary file and swaps it in with File.Replace. The
    /// in-memory IDs change only after the write succeeds, so a failed write leaves both disk and
    /// memory as they were.
    /// </summary>
    public void ApplyPlan(string id, string original)
    {
        if (!IdentityMessage.ValidId(id) || !IdentityMessage.ValidId(original)) throw new ArgumentException("Device plan");
        lock (identityGate)
        {
            if (closed) throw new ObjectDisposedException(nameof(DeviceIdentity));
            if (storage != null)
            {
                byte[] plain = new Wire.Writer().Text(1, id).Bytes(2, uuid).Bytes(3, seed).Text(4, original).ToArray();
                byte[] encrypted = null;
                string temporary = storage + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                    using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true); }
                    // File.Replace needs the destination to exist; storage is set only by Load,
                    // which read that file.
                    File.Replace(temporary, storage, null);
                }
                finally
                {
                    Crypto.Clear(plain); Crypto.Clear(encrypted);
                    // After a successful replace the temporary file is gone; this removes it when
                    // writing or replacing failed.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
            currentId = id; originalId = original;
        }
    }
    public void Dispose()
    {
        // Afterwards Uuid, PublicKey, Seed, export, signing and ApplyPlan throw, while Id and
        // OriginalId can still be read.
        lock (identityGate) { closed = true; Crypto.Clear(seed); Crypto.Clear(uuid); }
    }
}
/// <summary>
/// Result of a directory lookup: target ID, relay session UUID, relay name and route, and the
/// verified certificate, which is copied both in and out.
/// </summary>
public sealed class RelayTicket
{
    public readonly string Target, Uuid, RelayName;
    public readonly TlsRoute Route;
    private readonly byte[] certificate;
    public byte[] Certificate
    {
        get { return (byte[])certificate.Clone(); }
    }
    internal RelayTicket(string target, string uuid, string relay, TlsRoute route, byte[] certificate)
    {
        Target = target;
        Uuid = uuid;
        RelayName = relay;
        Route = route;
        this.certificate = (byte[])certificate.Clone();
    }
}
public sealed class DirectoryClient
{
    private readonly RouteTable routes;
    private readonly byte[] root;
    private readonly string preferred;
    /// <summary>
    /// The registrar key must be exactly 32 bytes; a preferred relay is looked up in the route
    /// table once, up front.
    /// </summary>
    public DirectoryClient(RouteTable routes, byte[] registrarPublic, string preferredRelay = null)
    {
        if (registrarPublic == null || registrarPublic.Length != 32) throw new ArgumentException("Registrar trust key");
        this.routes = routes;
        root = (byte[])registrarPublic.Clone();
        preferred = preferredRelay;
        if (preferred != null) routes.Relay(preferred);
    }
    /// <summary>
    /// Sets an 8-second channel timeout and also starts a timer that disposes the channel after 8
    /// seconds, capping the whole exchange. Disposing the returned timer cancels it, and it is
    /// disposed before the channel.
    /// </summary>
    private static IDisposable ReadWindow(TlsChannel channel)
    {
        channel.Timeout(8000);
        return new System.Threading.Timer(_ => channel.Dispose(), null, 8000, System.Threading.Timeout.Infinite);
    }
    public byte[] ReadPublishedKey(string id, Action<TlsChannel> opening = null)
    {
        if (!IdentityMessage.ValidId(id)) throw new ArgumentException("Numeric ID required");
        Wire.Reader answer;
        using (TlsChannel channel = TlsChannel.Open(routes.Directory, 8000, opening))
        using (ReadWindow(channel))
        {
            // Message 8 carries the ID, field 2 = 2, the registrar key in base64, a client version
            // string and field 8 = 1.
            channel.Send(new Wire.Writer().Message(8, new Wire.Writer().Text(1, id).Number(2, 2).Text(3, Convert.ToBase64String(root)).Text(6, "1.5.0")
                .Number(8, 1)).ToArray());
            // The reply is read with the registrar key and a 65536 limit.
            answer = channel.Application(root, 65536);
        }
        byte[] certificate; string name;
        // Two reply shapes exist. Field 19 carries an error field, the relay name in 3 and the
        // certificate in 5. Field 11 marks an offline or unknown device with an empty field 1, and
        // otherwise carries the certificate in 2 and the relay name in 4.
        if (answer.Has(19)) { answer.Unique(19, 2); var total = answer.Child(19); CheckError(total); total.Unique(3, 2); total.Unique(5, 2); name = total.Text(3); certificate = total.Bytes(5); }
        else if (answer.Has(11))
        {
            answer.Unique(11, 2); var regular = answer.Child(11);
            if (regular.Bytes(1).Length == 0) throw new System.IO.IOException("Device offline or unknown");
            regular.Unique(2, 2); regular.Unique(4, 2); name = regular.Text(4); certificate = regular.Bytes(2);
        }
        else throw new InvalidDataException("Unexpected directory response");
        // The relay name is looked up before the certificate is checked; the value returned is the
        // one VerifyCertificate returns.
        routes.Relay(name); return IdentityMessage.VerifyCertificate(id, certificate, root);
    }
    public RelayTicket Resolve(string id, Action<TlsChannel> opening = null)
    {
        if (!IdentityMessage.ValidId(id)) throw new ArgumentException("Numeric ID required");
        Wire.Reader answer; string relay, uuid; byte[] certificate;
        using (TlsChannel channel = TlsChannel.Open(routes.Directory, 8000, opening))
        using (ReadWindow(channel))
        {
            Wire.Writer query = new Wire.Writer().Text(1, id).Number(2, 2).Text(3, Convert.ToBase64String(root)).Text(6, "1.5.0")
                .Number(8, 1);
            // The preferred relay is sent in field 64 only when the directory needs an identity
            // proof; otherwise it is dealt with by Reassign at the end.
            if (preferred != null && routes.Directory.RequireIdentityProof) query.Text(64, preferred);
            channel.Send(new Wire.Writer().Message(8, query).ToArray());
            answer = channel.Application(root, 65536);
        }
        if (answer.Has(19))
        {
            answer.Unique(19, 2); var total = answer.Child(19); CheckError(total);
            total.Unique(2, 2); total.Unique(3, 2); total.Unique(5, 2);
            // In this shape the server supplies the session UUID.
            uuid = total.Text(2); relay = total.Text(3); certificate = total.Bytes(5);
        }
        else if (answer.Has(11))
        {
            answer.Unique(11, 2); var regular = answer.Child(11);
            if (regular.Bytes(1).Length == 0) throw new System.IO.IOException("Device offline or unknown");
            regular.Unique(2, 2); regular.Unique(4, 2);
            // In this shape the client makes its own session UUID and the preferred relay
            // overrides the server's. It then sends connect message 18 on a second channel, and
            // the reply must hold field 19 with no error.
            certificate = regular.Bytes(2); relay = preferred ?? regular.Text(4); uuid = Guid.NewGuid().ToString();
            IdentityMessage.VerifyCertificate(id, certificate, root); routes.Relay(relay);
            using (TlsChannel channel = TlsChannel.Open(routes.Directory, 8000, opening))
            using (ReadWindow(channel))
            {
                channel.Send(new Wire.Writer().Message(18, new Wire.Writer().Text(1, id).Text(2, uuid).Text(4, relay).Number(5, 1)).ToArray());
                var connect = channel.Application(root, 65536); connect.Unique(19, 2); CheckError(connect.Child(19));
            }
        }
        else throw new InvalidDataException("Unexpected directory response");
        // The UUID check covers a server-supplied value; the certificate is checked on both paths.
        ValidateUuid(uuid); IdentityMessage.VerifyCertificate(id, certificate, root);
        RelayTicket ordinary = new RelayTicket(id, uuid, relay, routes.Relay(relay), certificate);
        // A move is attempted only when a preferred relay is set, no identity proof is needed and
        // the relay reached differs from the preferred endpoint.
        if (routes.Directory.RequireIdentityProof || preferred == null || RelaySelection.SameEndpoint(routes, relay, preferred))
            return ordinary;
        return Reassign(ordinary, preferred, opening);
    }
    /// <summary>
    /// Moves a ticket to another relay. When an identity proof is needed it resolves again through
    /// a client preferring that relay, which then sends field 64. Otherwise it sends connect
    /// message 18 with a new UUID.
    /// </summary>
    public RelayTicket Reassign(RelayTicket existing, string selected, Action<TlsChannel> opening = null)
    {
        if (existing == null) throw new ArgumentNullException("existing");
        routes.Relay(selected); IdentityMessage.VerifyCertificate(existing.Target, existing.Certificate, root);
        if (routes.Directory.RequireIdentityProof)
            return new DirectoryClient(routes, root, selected).Resolve(existing.Target, opening);
        string uuid = Guid.NewGuid().ToString();
        using (TlsChannel channel = TlsChannel.Open(routes.Directory, 8000, opening))
        using (ReadWindow(channel))
        {
            var connect = new Wire.Writer().Text(1, existing.Target).Text(2, uuid)
                .Text(4, routes.Relay(selected).NetworkHost != routes.Relay(selected).Host ? routes.Relay(selected).NetworkHost + ":21117" : selected).Number(5, 1);
            channel.Send(new Wire.Writer().Message(18, connect).ToArray());
            var answer = channel.Application(root, 65536); answer.Unique(19, 2); CheckError(answer.Child(19));
        }
        return new RelayTicket(existing.Target, uuid, selected, routes.Relay(selected), existing.Certificate);
    }
    /// <summary>
    /// A missing or empty field 6 means success; any bytes there count as a rejection.
    /// </summary>
    private static void CheckError(Wire.Reader answer)
    {
        if (answer.Has(6))
        {
            answer.Unique(6, 2);
            if (answer.Bytes(6).Length != 0) throw new PeerLoginException("Relay request rejected");
        }
    }
    /// <summary>
    /// Accepts 1 to 128 characters made of letters, digits, '-' and '_'; char.IsLetterOrDigit also
    /// lets through non-ASCII letters. A Guid.ToString value passes.
    /// </summary>
    internal static void ValidateUuid(string uuid)
    {
        if (string.IsNullOrEmpty(uuid) || uuid.Length > 128) throw new InvalidDataException("Relay session identifier");
        foreach (char character in uuid)
            if (!(char.IsLetterOrDigit(character) || character == '-' || character == '_')) throw new InvalidDataException("Relay session identifier");
    }
}
/// <summary>
/// Describes an incoming relay request: session UUID, relay, route and peer address, with flags for
/// who initiates and whether the link is direct or local.
/// </summary>
public sealed class RelayInvitation
{
    public readonly string Uuid, RelayName;
    public readonly TlsRoute Route;
    internal readonly byte[] Address;
    internal readonly bool Initiate, Direct, Local;
    internal RelayInvitation(string uuid, string relay, TlsRoute route, byte[] address, bool initiate, bool direct = false, bool local = false)
    {
        Uuid = uuid;
        RelayName = relay;
        Route = route;
        Address = address;
        Initiate = initiate;
        Direct = direct;
        Local = local;
    }
    public bool IsDirect
    {
        get { return Direct; }
    }
    /// <summary>
    /// Sends message 19 with the address and a client version string. When Initiate is set it adds
    /// the UUID, relay name and own ID. No reply is read; the channel closes after the send.
    /// </summary>
    public void Acknowledge(string ownId, RouteTable routes, Action<TlsChannel> opening = null)
    {
        Wire.Writer writer = new Wire.Writer().Bytes(1, Address).Text(7, "1.5.0");
        if (Initiate) writer.Text(2, Uuid).Text(3, RelayName).Text(4, ownId);
        using TlsChannel channel = TlsChannel.Open(routes.Directory, 8000, opening);
        channel.Send(new Wire.Writer().Message(19, writer).ToArray());
    }
}
public sealed class AnnotationSnapshot
{
    public readonly ulong Revision;
    public readonly DesktopAnnotation Shape;
    public readonly int X, Y, RemainingMilliseconds;
    public AnnotationSnapshot(ulong revision, DesktopAnnotation shape = null, int x = 0, int y = 0, int remaining = 0)
    {
        // Keeps the rules Parse and AnnotationStore depend on: revision no higher than
        // long.MaxValue, offsets within ±131072, a shape with non-zero Kind and 1 to 10000 ms
        // left, or no shape with everything else zero.
        if (revision > long.MaxValue || Math.Abs((long)x) > 131072 || Math.Abs((long)y) > 131072 ||
            (shape != null && ((int)shape.Kind == 0 || remaining < 1 || remaining > 10000)) ||
            (shape == null && (remaining != 0 || x != 0 || y != 0))) throw new InvalidDataException("Annotation snapshot bounds");
        Revision = revision; Shape = shape; X = x; Y = y; RemainingMilliseconds = remaining;
    }
    public byte[] Encode()
    {
        var writer = new Wire.Writer().Number(1, Revision);
        // An empty snapshot encodes only field 1; a shape adds fields 2 to 5.
        if (Shape != null) writer.Bytes(2, Shape.Encode()).Signed(3, X).Signed(4, Y).Number(5, (uint)RemainingMilliseconds);
        return writer.ToArray();
    }
    public static AnnotationSnapshot Parse(byte[] bytes)
    {
        // Input must be 2 to 192 bytes; each field ID must be 1 to 5, and field 2 goes through
        // Unique with 2 while the rest use 0.
        if (bytes == null || bytes.Length < 2 || bytes.Length > 192) throw new InvalidDataException("Annotation snapshot size");
        var reader = new Wire.Reader(bytes); int count = 0;
        foreach (var field in reader.Fields)
        {
            ++count;
            if (field.Id < 1 || field.Id > 5) throw new InvalidDataException("Annotation snapshot field");
            reader.Unique(field.Id, field.Id == 2 ? 2 : 0);
        }
        if (!reader.Has(1)) throw new InvalidDataException("Annotation snapshot revision");
        if (!reader.Has(2))
        {
            // count counts field entries, so an empty snapshot must be exactly one field.
            if (count != 1) throw new InvalidDataException("Annotation empty snapshot");
            return new AnnotationSnapshot(reader.Number(1), null, 0, 0, 0);
        }
        for (int id = 1; id <= 5; id++) if (!reader.Has(id)) throw new InvalidDataException("Annotation snapshot missing field");
        // The limit is checked before the cast to int; the constructor then rejects zero.
        if (reader.Number(5) > 10000) throw new InvalidDataException("Annotation lifetime");
        return new AnnotationSnapshot(reader.Number(1), DesktopAnnotation.Parse(reader.Bytes(2)), reader.Signed(3), reader.Signed(4), (int)reader.Number(5));
    }
}
/// <summary>
/// Holds at most one annotation, with position, deadline and a revision that starts at 1 and goes
/// up on each real change. The clock is injectable; by default it is a monotonic Stopwatch.
/// </summary>
public sealed class AnnotationStore
{
    private readonly Func<long> clock;
    private readonly object gate = new object();
    /// <summary>
    /// Times of accepted annotations within the last second, used for rate limiting.
    /// </summary>
    private readonly Queue<long> recent = new Queue<long>();
    private ulong revision = 1;
    private DesktopAnnotation shape;
    private long deadline;
    private int x, y;
    public AnnotationStore(Func<long> milliseconds = null)
    {
        if (milliseconds != null) { clock = milliseconds; return; }
        var watch = System.Diagnostics.Stopwatch.StartNew();
        clock = () => watch.ElapsedMilliseconds;
    }
    public void Clear()
    {
        // The revision goes up only when a shape was present, so repeated clears don't look like
        // changes.
        lock (gate) if (shape != null) { shape = null; deadline = 0; revision++; }
    }
    public bool Apply(DesktopAnnotation value, DesktopInfo desktop, bool authorized, bool available)
    {
        if (value == null || desktop == null) throw new ArgumentNullException();
        lock (gate)
        {
            // The lock is re-entrant, so calling Clear while holding gate is fine. An unauthorized
            // or unavailable call clears and reports failure, while Kind 0 is a clear request that
            // reports success.
            if (!authorized || !available) { Clear(); return false; }
            if ((int)value.Kind == 0) { Clear(); return true; }
            DesktopMonitor current = desktop.Monitors[desktop.Current];
            // The annotation must target the current monitor with its exact size. The offset limit
            // matches the snapshot constructor, so Snapshot cannot throw on a stored position.
            if (value.Monitor != desktop.Current || value.Width != current.Width || value.Height != current.Height ||
                Math.Abs((long)current.X) > 131072 || Math.Abs((long)current.Y) > 131072) return false;
            long now = clock();
            while (recent.Count > 0 && now - recent.Peek() >= 1000) recent.Dequeue();
            // At most 8 accepted annotations in any 1000 ms window. With accepts at 0, 100, …,
            // 700, a call at 900 is refused; at 1000 the entry from 0 drops out and the call is
            // accepted. Refused calls are not recorded.
            if (recent.Count >= 8) return false;
            // Each annotation lasts 10000 ms from acceptance.
            recent.Enqueue(now); shape = value; x = current.X; y = current.Y; deadline = now + 10000; revision++;
            return true;
        }
    }
    public AnnotationSnapshot Snapshot(bool available = true)
    {
        lock (gate)
        {
            long now = clock();
            // An expired or unavailable shape is cleared first, so its revision change shows in
            // this same snapshot.
            if (!available || (shape != null && now >= deadline)) Clear();
            // The time left is clamped to 1..10000; for example, applied at 2000 and read at 5500,
            // it reports 6500.
            return shape == null
                ? new AnnotationSnapshot(revision, null, 0, 0, 0)
                : new AnnotationSnapshot(revision, shape, x, y,
                    (int)Math.Max(1, Math.Min(10000, deadline - now)));
        }
    }
}
