/*
 * Provides the signing, key-exchange, encryption and password-proof primitives that other code
 * builds on. Sign produces a 64-byte Ed25519 signature followed by the message, and
 * VerifySignedBlob checks that form and returns the message without the signature. Agreement gives
 * an X25519 shared secret, and HSalsa turns a 32-byte key and 16 bytes of context into a new
 * 32-byte key; Records uses HSalsa to bind its key to both exchange keys. Seal and Open share
 * Stream and Tag: the first 32 XSalsa20 keystream bytes become a one-time Poly1305 key that
 * authenticates only the ciphertext. PasswordProof hashes the password with a salt into a
 * verifier, then binds a challenge to it.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace SoldeLin.Compatibility;

/// <summary>
/// Primitives of the program: Ed25519 signed messages (64-byte signature followed by the
/// message), X25519 with HSalsa20 (NaCl box key), XSalsa20-Poly1305 secretbox (tag followed by
/// ciphertext) and the challenge password proof.
/// </summary>
public static class Crypto
{
    public static byte[] Random(int length) => RandomNumberGenerator.GetBytes(length);

    /// <summary>
    /// Accepting null lets finally blocks clear buffers that were never assigned, such as a MAC
    /// whose computation threw.
    /// </summary>
    public static void Clear(byte[]? value) { if (value != null) CryptographicOperations.ZeroMemory(value); }

    /// <summary>Constant time for equal lengths; different lengths or null are unequal.</summary>
    public static bool Equal(byte[] a, byte[] b) => a != null && b != null && CryptographicOperations.FixedTimeEquals(a, b);

    public static byte[] Sha256(byte[] value) => SHA256.HashData(value);

    /// <summary>
    /// Works in two passes, first summing lengths and then copying; for example, parts of 2 and 3
    /// bytes give one 5-byte array in argument order.
    /// </summary>
    public static byte[] Join(params byte[][] parts)
    {
        int length = 0;
        // The checked addition throws OverflowException if the total passes int.MaxValue, so the
        // sum cannot wrap to a small or negative array size.
        foreach (var part in parts) length = checked(length + part.Length);
        var result = new byte[length];
        int offset = 0;
        foreach (var part in parts) { Buffer.BlockCopy(part, 0, result, offset, part.Length); offset += part.Length; }
        return result;
    }

    /// <summary>
    /// Returns a copy; an offset or count outside the array throws ArgumentOutOfRangeException from
    /// AsSpan.
    /// </summary>
    public static byte[] Slice(byte[] value, int offset, int count) => value.AsSpan(offset, count).ToArray();

    /// <summary>
    /// A seed that is not 32 bytes throws through SigningKey.
    /// </summary>
    public static byte[] PublicSigningKey(byte[] seed) => SigningKey(seed).GeneratePublicKey().GetEncoded();

    /// <summary>Returns the 64-byte Ed25519 signature followed by the message.</summary>
    public static byte[] Sign(byte[] message, byte[] seed)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, SigningKey(seed));
        signer.BlockUpdate(message, 0, message.Length);
        // The signature is 64 bytes, so a 10-byte message gives a 74-byte result.
        byte[] signature = signer.GenerateSignature();
        // Join copies the signature, so the temporary array can be wiped before returning.
        try { return Join(signature, message); } finally { Clear(signature); }
    }

    /// <summary>Checks a signed message of at most 64 KiB of content and returns a copy of it.</summary>
    public static byte[] VerifySigned(byte[] signed, byte[] publicKey) => VerifySignedBlob(signed, publicKey, 65536);

    /// <summary>maximum bounds the message after the 64-byte signature.</summary>
    public static byte[] VerifySignedBlob(byte[] signed, byte[] publicKey, int maximum = 65536)
    {
        // Sizes are checked before any parsing: 64 bytes is a valid signed empty message, and with
        // the default maximum of 65536 the longest accepted input is 65600 bytes.
        if (signed == null || signed.Length < 64 || signed.Length - 64 > maximum || publicKey is not { Length: 32 })
            throw new CryptographicException("Signed message size");
        Ed25519PublicKeyParameters key;
        // Any ArgumentException from the key constructor becomes a CryptographicException, so
        // callers handle a single exception type.
        try { key = new Ed25519PublicKeyParameters(publicKey, 0); }
        catch (ArgumentException) { throw new CryptographicException("Signing key"); }
        var verifier = new Ed25519Signer();
        verifier.Init(false, key);
        // Only the bytes after the 64-byte signature are verified.
        verifier.BlockUpdate(signed, 64, signed.Length - 64);
        if (!verifier.VerifySignature(Slice(signed, 0, 64))) throw new CryptographicException("Signature");
        // Returns a copy of the message, so the caller may reuse or wipe the signed array.
        return Slice(signed, 64, signed.Length - 64);
    }

    public static byte[] PublicExchangeKey(byte[] secret)
    {
        if (secret is not { Length: 32 }) throw new CryptographicException("Exchange key");
        var result = new byte[32];
        X25519.ScalarMultBase(secret, 0, result, 0);
        return result;
    }

    /// <summary>X25519; a low-order peer key (all-zero result) is refused.</summary>
    public static byte[] Agreement(byte[] secret, byte[] publicKey)
    {
        if (secret is not { Length: 32 } || publicKey is not { Length: 32 }) throw new CryptographicException("Exchange key");
        var result = new byte[32];
        if (!X25519.CalculateAgreement(secret, 0, publicKey, 0, result, 0)) throw new CryptographicException("Weak exchange key");
        return result;
    }

    /// <summary>HSalsa20 core: 32-byte key and 16-byte input to a 32-byte output.</summary>
    public static byte[] HSalsa(byte[] key, byte[] input)
    {
        if (key is not { Length: 32 } || input is not { Length: 16 }) throw new CryptographicException("HSalsa input");
        // The 16-word Salsa20 state lives on the stack and is zeroed before returning.
        Span<uint> x = stackalloc uint[16];
        // The fixed Salsa20 constants occupy the diagonal words 0, 5, 10 and 15.
        x[0] = 0x61707865; x[5] = 0x3320646e; x[10] = 0x79622d32; x[15] = 0x6b206574;
        for (int i = 0; i < 4; i++)
        {
            // The key fills words 1–4 and 11–14, and the 16-byte input fills words 6–9.
            x[1 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(4 * i));
            x[11 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(16 + 4 * i));
            x[6 + i] = BinaryPrimitives.ReadUInt32LittleEndian(input.AsSpan(4 * i));
        }
        static void Quarter(Span<uint> s, int a, int b, int c, int d)
        {
            s[b] ^= uint.RotateLeft(s[a] + s[d], 7); s[c] ^= uint.RotateLeft(s[b] + s[a], 9);
            s[d] ^= uint.RotateLeft(s[c] + s[b], 13); s[a] ^= uint.RotateLeft(s[d] + s[c], 18);
        }
        // Each iteration is a column round followed by a row round, so ten iterations make twenty
        // rounds.
        for (int round = 0; round < 10; round++)
        {
            Quarter(x, 0, 4, 8, 12); Quarter(x, 5, 9, 13, 1); Quarter(x, 10, 14, 2, 6); Quarter(x, 15, 3, 7, 11);
            Quarter(x, 0, 1, 2, 3); Quarter(x, 5, 6, 7, 4); Quarter(x, 10, 11, 8, 9); Quarter(x, 15, 12, 13, 14);
        }
        var result = new byte[32];
        // The diagonal and the input positions are output without adding the initial state back,
        // which is the difference between HSalsa20 and a Salsa20 block.
        ReadOnlySpan<int> take = [0, 5, 10, 15, 6, 7, 8, 9];
        for (int i = 0; i < 8; i++) BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4 * i), x[take[i]]);
        x.Clear();
        return result;
    }

    /// <summary>NaCl secretbox: 16-byte Poly1305 tag followed by the XSalsa20 ciphertext.</summary>
    public static byte[] Seal(byte[] message, byte[] nonce, byte[] key)
    {
        // The tag slot comes first, so the ciphertext is written directly after it and needs no
        // extra copy.
        var result = new byte[16 + message.Length];
        byte[] polyKey = Stream(nonce, key, message, result.AsSpan(16));
        // Only the ciphertext, from offset 16, is authenticated.
        try { Tag(polyKey, result, 16, result.AsSpan(0, 16)); } finally { Clear(polyKey); }
        return result;
    }

    public static byte[] Open(byte[] sealed_, byte[] nonce, byte[] key)
    {
        // Exactly 16 bytes is a tag with an empty message and opens to an empty array.
        if (sealed_ == null || sealed_.Length < 16) throw new CryptographicException("Sealed size");
        var cipher = Slice(sealed_, 16, sealed_.Length - 16);
        var result = new byte[cipher.Length];
        // Decryption runs before the tag check, and the plaintext is wiped on a mismatch, so
        // failed input never returns data.
        byte[] polyKey = Stream(nonce, key, cipher, result);
        Span<byte> tag = stackalloc byte[16];
        try { Tag(polyKey, sealed_, 16, tag); } finally { Clear(polyKey); }
        if (!CryptographicOperations.FixedTimeEquals(tag, sealed_.AsSpan(0, 16))) { Clear(result); throw new CryptographicException("Authentication tag"); }
        return result;
    }

    // XORs input with the XSalsa20 stream after its first 32 bytes, which become the Poly1305 key.
    private static byte[] Stream(byte[] nonce, byte[] key, byte[] input, Span<byte> output)
    {
        if (nonce is not { Length: 24 } || key is not { Length: 32 }) throw new CryptographicException("Secretbox key or nonce");
        var engine = new XSalsa20Engine();
        engine.Init(true, new ParametersWithIV(new KeyParameter(key), nonce));
        var polyKey = new byte[32];
        // Encrypting 32 zero bytes in place yields the first 32 keystream bytes. The payload
        // therefore uses the keystream from byte 32 on, and this order must match on both ends.
        engine.ProcessBytes(polyKey, polyKey);
        engine.ProcessBytes(input, output);
        return polyKey;
    }

    private static void Tag(byte[] polyKey, byte[] data, int offset, Span<byte> tag)
    {
        var mac = new Poly1305();
        mac.Init(new KeyParameter(polyKey));
        // The MAC covers everything from offset to the end of data.
        mac.BlockUpdate(data, offset, data.Length - offset);
        mac.DoFinal(tag);
    }

    /// <summary>
    /// SHA-256(SHA-256(UTF-8(password) || salt) || challenge); an empty password gives an empty
    /// proof (owner approval without a password). The password array is left unchanged.
    /// </summary>
    public static byte[] PasswordProof(char[] password, byte[] salt, byte[] challenge)
    {
        // Returns before the salt or challenge is read, so an empty password hashes nothing.
        if (password.Length == 0) return [];
        // The UTF-8 copy and the verifier are both wiped in finally, even if hashing throws.
        byte[] text = Encoding.UTF8.GetBytes(password), verifier = null;
        try
        {
            // Incremental hashing feeds text and salt without first joining them into a further
            // copy of the password bytes.
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) { hash.AppendData(text); hash.AppendData(salt); verifier = hash.GetHashAndReset(); }
            return PasswordProofFromVerifier(verifier, challenge);
        }
        finally { Clear(text); Clear(verifier); }
    }

    public static byte[] PasswordProofFromVerifier(byte[] verifier, byte[] challenge)
    {
        if (verifier is not { Length: 32 }) throw new CryptographicException("Password verifier");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(verifier); hash.AppendData(challenge);
        // The proof is always 32 bytes, whether it comes from a password or from a stored
        // verifier.
        return hash.GetHashAndReset();
    }

    private static Ed25519PrivateKeyParameters SigningKey(byte[] seed)
        => seed is { Length: 32 } ? new Ed25519PrivateKeyParameters(seed, 0) : throw new CryptographicException("Signing seed");
}
