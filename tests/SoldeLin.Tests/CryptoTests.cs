/*
 * Checks the crypto wrappers against fixed expected outputs and against their own inverse
 * operations. The areas covered are signing, key agreement with sealed boxes, password proofs, the
 * two-direction record layer, profile-keyed ProtectedData and time-based authenticator codes. Each
 * test pairs a success case with a tampered, replayed or malformed input, which must throw, return
 * -1 or give an empty result.
 */
using System.Security.Cryptography;
using System.Text;
using SoldeLin.Compatibility;
using Xunit;

namespace SoldeLin.Tests;

// ProtectedData keeps one process-wide directory; tests that configure it share this collection.
[Collection("ProtectedData")]
public class CryptoTests
{
    static byte[] Hex(string value) => Convert.FromHexString(value);

    [Fact]
    public void SignedMessagesFollowRfc8032AndRejectTampering()
    {
        // Fixed seed with its expected public key and its expected signature over an empty
        // message.
        var seed = Hex("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60");
        var key = Crypto.PublicSigningKey(seed);
        Assert.Equal(Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a"), key);
        Assert.Equal(Hex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b"), Crypto.Sign([], seed));
        var message = Encoding.UTF8.GetBytes("Проверка подписи");
        var signed = Crypto.Sign(message, seed);
        // On success VerifySigned returns the message carried in the signed blob.
        Assert.Equal(message, Crypto.VerifySigned(signed, key));
        // Flips one bit at byte 70 of the signed blob, after which verification must throw.
        signed[70] ^= 1;
        Assert.Throws<CryptographicException>(() => Crypto.VerifySigned(signed, key));
        // The expected signature of the empty message is 64 bytes, so a 63-byte input cannot hold
        // a signature and must be refused.
        Assert.Throws<CryptographicException>(() => Crypto.VerifySigned(new byte[63], key));
        // VerifySignedBlob refuses a valid signature over 101 bytes when its limit argument is
        // 100.
        Assert.Throws<CryptographicException>(() => Crypto.VerifySignedBlob(Crypto.Sign(new byte[101], seed), key, 100));
    }

    [Fact]
    public void KeyExchangeAndSecretboxMatchNaCl()
    {
        var alice = Hex("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
        var bob = Hex("5dab087e624a8a4b79e17f8b83800ee66f3bb1292618b6fd1c2f8b27ff88e0eb");
        // Each side gets the same shared value from its own private key and the other side's
        // public key.
        var shared = Crypto.Agreement(alice, Crypto.PublicExchangeKey(bob));
        Assert.Equal(Hex("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742"), shared);
        Assert.Equal(shared, Crypto.Agreement(bob, Crypto.PublicExchangeKey(alice)));
        Assert.Throws<CryptographicException>(() => Crypto.Agreement(alice, new byte[32]));
        // Derives the 32-byte box key used for sealing below.
        var key = Crypto.HSalsa(shared, new byte[16]);
        Assert.Equal(Hex("1b27556473e985d462cd51197a9a46c76009549eac6474f206c4ee0844f68389"), key);
        var plain = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        // Sealing the 32-byte plain text gives 48 bytes, as the 96 hex digits expected show: 16
        // bytes more than the input.
        var sealed_ = Crypto.Seal(plain, new byte[24], key);
        Assert.Equal(Hex("1b37a897c7a15ec762acfc7508b709de06d120646cc618c3213521edd5ce3751b43fe301c12efde7165a8e64d5fd3b22"), sealed_);
        Assert.Equal(plain, Crypto.Open(sealed_, new byte[24], key));
        // With one flipped bit, Open must throw rather than return altered data.
        sealed_[20] ^= 1;
        Assert.Throws<CryptographicException>(() => Crypto.Open(sealed_, new byte[24], key));
    }

    [Fact]
    public void PasswordProofMatchesVerifierAndEmptyPasswordIsEmpty()
    {
        var password = "пароль".ToCharArray();
        byte[] salt = Encoding.UTF8.GetBytes("salt"), challenge = Encoding.UTF8.GetBytes("challenge");
        // The verifier is SHA-256 over the UTF-8 password joined with the salt; the proof from the
        // password and the proof from the verifier must be equal.
        var verifier = SHA256.HashData(Crypto.Join(Encoding.UTF8.GetBytes("пароль"), salt));
        var proof = Crypto.PasswordProof(password, salt, challenge);
        Assert.Equal(32, proof.Length);
        Assert.Equal(proof, Crypto.PasswordProofFromVerifier(verifier, challenge));
        // PasswordProof must leave the caller's char array unchanged.
        Assert.Equal("пароль", new string(password));
        // An empty password gives an empty proof, not 32 bytes.
        Assert.Empty(Crypto.PasswordProof([], salt, challenge));
    }

    [Fact]
    public void RecordsSeparateDirectionsAndRejectReplay()
    {
        // One shared key plus one key per direction; both ends are built from the same three
        // arrays.
        byte[] key = Crypto.Random(32), viewerKey = Crypto.Random(32), hostKey = Crypto.Random(32);
        using var viewer = new Records(key, viewerKey, hostKey, false, 1, 1);
        using var host = new Records(key, viewerKey, hostKey, true, 1, 1);
        // The round trips below require both Records to keep working after the caller clears key.
        Crypto.Clear(key);
        var message = Encoding.UTF8.GetBytes("кадр");
        var first = viewer.Encrypt(message);
        Assert.Equal(message, host.Decrypt(first));
        // Even an empty message encrypts to more than one byte.
        Assert.True(host.Encrypt([]).Length > 1);
        // Decrypting the same record a second time is refused as a replay.
        Assert.Throws<CryptographicException>(() => host.Decrypt(first));
        // A viewer frame reflected back to the viewer fails: the directions use different nonces.
        var second = viewer.Encrypt(message);
        Assert.Throws<CryptographicException>(() => viewer.Decrypt(second));
        var changed = (byte[])second.Clone();
        // Flips the last byte, which the host must refuse; the untouched record is still accepted
        // afterwards, so the failed attempt did not use up its place.
        changed[^1] ^= 1;
        Assert.Throws<CryptographicException>(() => host.Decrypt(changed));
        Assert.Equal(message, host.Decrypt(second));
        Assert.Throws<CryptographicException>(() => new Records(new byte[32], viewerKey, hostKey, true, 2, 1));
    }

    [Fact]
    public void ProtectedDataIsProfileKeyedAndRejectsTampering()
    {
        var directory = Directory.CreateTempSubdirectory("soldelin-protect-").FullName;
        try
        {
            ProtectedData.Configure(directory);
            var value = Encoding.UTF8.GetBytes("настройки");
            var sealed_ = ProtectedData.Protect(value, null, DataProtectionScope.CurrentUser);
            // Protected output is 28 bytes longer than the input.
            Assert.Equal(value.Length + 28, sealed_.Length);
            Assert.Equal(value, ProtectedData.Unprotect(sealed_, null, DataProtectionScope.CurrentUser));
            // The profile.key file created in the configured directory is readable and writable by
            // its owner only.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(directory, "profile.key")));
            // One flipped bit at byte 15 must make Unprotect throw.
            sealed_[15] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => ProtectedData.Unprotect(sealed_, null, DataProtectionScope.CurrentUser));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void TotpFollowsRfc6238AndRefusesReplay()
    {
        const string secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"; // "12345678901234567890"
        // The steps are 59/30 = 1, 1234567890/30 = 41152263 and 2000000000/30 = 66666666; the last
        // argument is the number of digits.
        Assert.Equal("94287082", Authenticator.Code(secret, 59 / 30, 8));
        Assert.Equal("005924", Authenticator.Code(secret, 1234567890 / 30, 6));
        Assert.Equal("279037", Authenticator.Code(secret, 2000000000 / 30, 6));
        // now / 30 = 60000000 is the current step; Match returns the matched step or -1.
        long now = 1_800_000_000, step = now / 30;
        string code = Authenticator.Code(secret, step, 6);
        // The last argument is the last step already used: -1 accepts the code, and passing its
        // own step rejects the same code again.
        Assert.Equal(step, Authenticator.Match(secret, code, now, -1));
        Assert.Equal(-1, Authenticator.Match(secret, code, now, step));
        // The next step's code, checked 30 seconds later, is accepted because its step is newer
        // than the last one used.
        Assert.Equal(step + 1, Authenticator.Match(secret, Authenticator.Code(secret, step + 1, 6), now + 30, step));
        // A code two steps ahead of the current time is not accepted.
        Assert.Equal(-1, Authenticator.Match(secret, Authenticator.Code(secret, step + 2, 6), now, -1));
        Assert.Equal(-1, Authenticator.Match(secret, "not-a-code", now, -1));
        // Spaces and dashes are dropped, while any other non-digit makes the result empty.
        Assert.Equal("123456", Authenticator.ConfirmationCode(" 123-456 "));
        Assert.Equal("", Authenticator.ConfirmationCode("12345x"));
        // Each new secret is 32 characters long.
        Assert.Equal(32, Authenticator.NewSecret().Length);
    }
}
