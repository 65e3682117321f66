using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SoldeLin.Compatibility;

/// <summary>
/// TOTP (RFC 6238): HMAC-SHA1, 30-second steps, 6 digits, secrets in RFC 4648 Base32.
/// </summary>
public static class Authenticator
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>20 random bytes as 32 Base32 characters.</summary>
    public static string NewSecret()
    {
        byte[] raw = Crypto.Random(20);
        try
        {
            var text = new StringBuilder(32);
            for (int bit = 0; bit < raw.Length * 8; bit += 5)
            {
                int index = bit / 8, value = raw[index] << 8 | (index + 1 < raw.Length ? raw[index + 1] : 0);
                text.Append(Alphabet[value >> (11 - bit % 8) & 31]);
            }
            return text.ToString();
        }
        finally { Crypto.Clear(raw); }
    }

    /// <summary>HOTP value of a time step, zero-padded to the digit count.</summary>
    public static string Code(string secret, long step, int digits)
    {
        if (digits is < 6 or > 9) throw new ArgumentOutOfRangeException(nameof(digits));
        if (step < 0) throw new ArgumentOutOfRangeException(nameof(step));
        byte[] key = Decode(secret), counter = new byte[8], mac = null;
        try
        {
            BinaryPrimitives.WriteInt64BigEndian(counter, step);
            mac = HMACSHA1.HashData(key, counter);
            int offset = mac[19] & 15;
            int value = BinaryPrimitives.ReadInt32BigEndian(mac.AsSpan(offset)) & 0x7fffffff;
            return (value % (int)Math.Pow(10, digits)).ToString(new string('0', digits));
        }
        finally { Crypto.Clear(key); Crypto.Clear(mac); }
    }

    /// <summary>
    /// The step (current ±1) whose 6-digit code this is, or -1. Only steps after last count, so a
    /// used code cannot be replayed. Anything that is not 6 digits gives -1.
    /// </summary>
    public static long Match(string secret, string code, long unixSeconds, long last)
    {
        if (code is not { Length: 6 } || ConfirmationCode(code) != code) return -1;
        long now = unixSeconds / 30;
        for (long step = Math.Max(now - 1, last + 1); step <= now + 1; step++)
            if (step >= 0 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(secret, step, 6)), Encoding.ASCII.GetBytes(code)))
                return step;
        return -1;
    }

    /// <summary>Typed input without spaces and dashes if it is exactly 6 ASCII digits, else "".</summary>
    public static string ConfirmationCode(string text)
    {
        string code = (text ?? "").Replace(" ", "").Replace("-", "");
        if (code.Length != 6) return "";
        foreach (char c in code) if (c is < '0' or > '9') return "";
        return code;
    }

    public static string Uri(string secret, string label)
        => "otpauth://totp/SoldeLin:" + System.Uri.EscapeDataString(label) + "?secret=" + secret +
           "&issuer=SoldeLin&algorithm=SHA1&digits=6&period=30";

    // Base32 of any case, spaces and '=' padding ignored; other characters throw FormatException.
    private static byte[] Decode(string secret)
    {
        var result = new byte[secret.Length * 5 / 8];
        int buffer = 0, bits = 0, length = 0;
        foreach (char c in secret)
        {
            if (c is ' ' or '=') continue;
            int value = Alphabet.IndexOf(char.ToUpperInvariant(c));
            if (value < 0) throw new FormatException("Authenticator secret");
            buffer = buffer << 5 | value; bits += 5;
            if (bits >= 8) { bits -= 8; result[length++] = (byte)(buffer >> bits); buffer &= (1 << bits) - 1; }
        }
        if (length == 0) throw new FormatException("Authenticator secret");
        return length == result.Length ? result : result.AsSpan(0, length).ToArray();
    }
}
