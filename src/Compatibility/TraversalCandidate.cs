/*
 * Defines the endpoints used for direct connections. TraversalRoute checks a host and port,
 * allowing only loopback names in laboratory mode. RendezvousAddress packs an IPv4 endpoint into
 * at most 11 bytes, hiding the port and address behind a random additive mask. Decode reverses
 * this and rejects unusable addresses through Validate. DirectConnection keeps a channel together
 * with a certificate copy and an address.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SoldeLin.Compatibility;

public sealed class TraversalRoute
{
    public readonly string Host;
    public readonly int Port;
    public readonly bool Laboratory;

    public TraversalRoute(string host, int port, bool laboratory = true)
    {
        // Refuses hosts containing slash, '@' or line breaks, as well as ports outside 1 to 65535.
        if (string.IsNullOrEmpty(host) || Uri.CheckHostName(host) == UriHostNameType.Unknown ||
            host.IndexOfAny(new[] { '/', '@', '\r', '\n' }) >= 0 || port < 1 || port > 65535)
        {
            throw new ArgumentException("Traversal endpoint");
        }
        if (laboratory && host != "127.0.0.1" && host != "localhost")
        {
            throw new ArgumentException("Traversal test scope");
        }
        Host = host;
        Port = port;
        Laboratory = laboratory;
    }
}

/// <summary>Masked IPv4 candidate encoding: a 17-bit port field, a random
/// 32-bit mask and the masked 33-bit address field.</summary>
public static class RendezvousAddress
{
    /// <summary>
    /// Reads count bits least significant first from bit offset. Bits past the array end read as
    /// zero, so trimmed encodings still decode.
    /// </summary>
    static ulong Bits(byte[] value, int offset, int count)
    {
        ulong result = 0;
        for (int index = 0; index < count; index++)
        {
            int bit = offset + index;
            if (bit / 8 < value.Length && (value[bit / 8] & (1 << bit % 8)) != 0) result |= 1UL << index;
        }
        return result;
    }

    /// <summary>
    /// ORs bits into value, so the target range must start as zeros.
    /// </summary>
    static void Put(byte[] value, int offset, int count, ulong number)
    {
        for (int index = 0; index < count; index++)
        {
            if ((number & (1UL << index)) != 0) value[(offset + index) / 8] |= (byte)(1 << (offset + index) % 8);
        }
    }

    public static IPEndPoint Decode(byte[] value, bool laboratory)
    {
        if (value == null || value.Length < 1 || value.Length > 11 || Bits(value, 82, 6) != 0)
        {
            throw new InvalidDataException("IPv4 candidate encoding");
        }
        // Bits 0-16 hold the port plus the low 16 mask bits, 17-48 the mask, 49-81 the address
        // plus the mask, and 82-87 must be zero. Example: with mask 0x00010002 and port 5000 the
        // port field holds 5002, and subtracting 2 gives 5000 again.
        ulong mask = Bits(value, 17, 32), high = Bits(value, 49, 33);
        long port = (long)Bits(value, 0, 17) - (long)(mask & 65535UL);
        if (high < mask || high - mask > uint.MaxValue || port < 1024 || port > 65535)
        {
            throw new InvalidDataException("Candidate address range");
        }
        uint raw = (uint)(high - mask);
        // The lowest byte of raw becomes the first octet, mirroring Encode, which builds high from
        // raw[0] upward.
        IPEndPoint endpoint = new(new IPAddress(
            new[] { (byte)raw, (byte)(raw >> 8), (byte)(raw >> 16), (byte)(raw >> 24) }), (int)port);
        Validate(endpoint, laboratory);
        return endpoint;
    }

    public static byte[] Encode(IPEndPoint endpoint)
    {
        if (endpoint.AddressFamily != AddressFamily.InterNetwork || endpoint.Port < 1)
        {
            throw new ArgumentException("IPv4 endpoint");
        }
        byte[] raw = endpoint.Address.GetAddressBytes();
        byte[] result = new byte[11];
        byte[] maskBytes = Crypto.Random(4);
        uint mask = BitConverter.ToUInt32(maskBytes, 0);
        Crypto.Clear(maskBytes);
        ulong high = (uint)(raw[0] | raw[1] << 8 | raw[2] << 16 | raw[3] << 24);
        // The port plus the mask's low bits is at most 131070, which fits 17 bits, and the address
        // plus the mask fits 33 bits.
        Put(result, 0, 17, (ulong)endpoint.Port + (mask & 65535UL));
        Put(result, 17, 32, mask);
        Put(result, 49, 33, high + mask);
        // Trailing zero bytes are trimmed but at least one byte is kept; Bits reads the missing
        // bytes back as zero.
        int length = result.Length;
        while (length > 1 && result[length - 1] == 0) length--;
        Array.Resize(ref result, length);
        return result;
    }

    internal static void Validate(IPEndPoint endpoint, bool laboratory)
    {
        byte[] address = endpoint.Address.GetAddressBytes();
        // Rejects 0.x.x.x, 224 and above, 169.254 link-local, 127.x outside laboratory mode, and
        // ports below 1024.
        if (address.Length != 4 || address[0] == 0 || address[0] >= 224 ||
            (address[0] == 169 && address[1] == 254) || (!laboratory && address[0] == 127) ||
            endpoint.Port < 1024)
        {
            throw new InvalidDataException("Unsafe direct candidate");
        }
    }
}

public sealed class DirectConnection
{
    public readonly TlsChannel Channel;
    public readonly byte[] Certificate;
    public readonly string Address;

    internal DirectConnection(TlsChannel channel, byte[] certificate, string address)
    {
        Channel = channel;
        // Copied, so later changes to the caller's array do not reach this object.
        Certificate = (byte[])certificate.Clone();
        Address = address;
    }
}
