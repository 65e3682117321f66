using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SoldeLin.Compatibility;

/// <summary>
/// Record protection of one encrypted channel. Both ends hold the same key, so each direction
/// has its own nonce space: XSalsa20-Poly1305 secretbox with a 24-byte nonce made of a 64-bit
/// little-endian frame counter (first frame 1) and a direction byte (0 viewer to host, 1 host to
/// viewer). Frames grow by 16 bytes; the receiver expects the counters in order, so a replayed,
/// reordered or reflected frame fails its tag.
/// </summary>
public sealed class Records : IDisposable
{
    private readonly byte[] key;
    private readonly byte outgoing, incoming;
    private readonly object sendGate = new(), receiveGate = new();
    private ulong sent, received;
    private bool closed;

    public Records(byte[] key, byte[] viewerExchangeKey, byte[] hostExchangeKey, bool host, uint hostVersion, uint viewerVersion)
    {
        if (key is not { Length: 32 } || viewerExchangeKey is not { Length: 32 } || hostExchangeKey is not { Length: 32 })
            throw new CryptographicException("Record key size");
        if (hostVersion != 1 || viewerVersion != 1) throw new CryptographicException("Unsupported record version");
        // The working key is bound to both exchange keys of this handshake; the caller's key is
        // only read, so the caller may wipe it.
        byte[] context = Crypto.Sha256(Crypto.Join(viewerExchangeKey, hostExchangeKey));
        try { this.key = Crypto.HSalsa(key, Crypto.Slice(context, 0, 16)); } finally { Crypto.Clear(context); }
        outgoing = host ? (byte)1 : (byte)0;
        incoming = host ? (byte)0 : (byte)1;
    }

    public byte[] Encrypt(byte[] plaintext)
    {
        lock (sendGate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            return Crypto.Seal(plaintext, Nonce(++sent, outgoing), key);
        }
    }

    /// <summary>A bad tag throws CryptographicException and leaves the counter unchanged.</summary>
    public byte[] Decrypt(byte[] frame)
    {
        lock (receiveGate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            byte[] plain = Crypto.Open(frame, Nonce(received + 1, incoming), key);
            received++;
            return plain;
        }
    }

    private static byte[] Nonce(ulong counter, byte direction)
    {
        var nonce = new byte[24];
        BinaryPrimitives.WriteUInt64LittleEndian(nonce, counter);
        nonce[8] = direction;
        return nonce;
    }

    public void Dispose()
    {
        lock (sendGate) lock (receiveGate) { closed = true; Crypto.Clear(key); }
    }
}
