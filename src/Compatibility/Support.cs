/*
 * Certifies numeric device IDs, runs a one-shot key exchange between a viewer and a host, gates
 * host access behind password proofs and local consent, and opens outbound connections through an
 * optional HTTPS, HTTP or SOCKS5 proxy. A registrar signs an ID and 32-byte key with
 * IdentityMessage. ViewerHandshake checks that certificate, then verifies the host's signed hello
 * built by HostHandshake. The viewer answers with a sealed key that the host opens, and each side
 * returns a Records object. HostAuthorization moves one session from Waiting to PendingConsent to
 * Active, or to Closed, drawing password attempts from the process-wide HostPasswordBudget.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SoldeLin.Compatibility;

/// <summary>
/// Builds and checks the registrar-signed binding between a numeric ID and a 32-byte device key.
/// </summary>
public static class IdentityMessage
{
    /// <summary>
    /// An ID is 6 to 16 ASCII digits only; letters, signs, null and non-ASCII digits are rejected.
    /// </summary>
    public static bool ValidId(string id)
    {
        if (id == null || id.Length < 6 || id.Length > 16) return false;
        foreach (char c in id) if (c is < '0' or > '9') return false;
        return true;
    }

    /// <summary>
    /// Signs field 1 (the ID) and field 2 (the 32-byte key) with the registrar seed, so the result
    /// can be checked with VerifyCertificate.
    /// </summary>
    public static byte[] Certificate(string id, byte[] deviceKey, byte[] registrarSeed)
    {
        if (!ValidId(id) || deviceKey.Length != 32) throw new CryptographicException("Identity input");
        var message = new Wire.Writer().Text(1, id).Bytes(2, deviceKey).ToArray();
        return Crypto.Sign(message, registrarSeed);
    }

    public static byte[] VerifyCertificate(string expectedId, byte[] signed, byte[] registrarPublic)
    {
        if (!ValidId(expectedId)) throw new CryptographicException("Invalid target ID");
        var message = new Wire.Reader(Crypto.VerifySigned(signed, registrarPublic));
        // Field 1 must be the expected ID and field 2 exactly 32 bytes, or the certificate is
        // rejected.
        message.Unique(1, 2);message.Unique(2, 2);
        if (message.Text(1) != expectedId || message.Bytes(2).Length != 32) throw new CryptographicException("Target identity mismatch");
        // The returned key is what ViewerHandshake uses to check the host's signed hello.
        return message.Bytes(2);
    }
}

/// <summary>
/// Viewer side of the exchange: it trusts a host's hello only when the hello was signed under the
/// key that the registrar certified for the target ID.
/// </summary>
public sealed class ViewerHandshake : IDisposable
{
    private readonly string target;
    private readonly byte[] signingKey;
    /// <summary>
    /// used makes Accept one-shot and closed is set by Dispose; either one blocks any later Accept.
    /// </summary>
    private bool used, closed;

    public ViewerHandshake(string target, byte[] certificate, byte[] registrarPublic)
    {
        this.target = target;
        // Throws here if the certificate is bad or names another ID, so no handshake object exists
        // for an unverified target.
        signingKey = IdentityMessage.VerifyCertificate(target, certificate, registrarPublic);
    }

    /// <summary>
    /// Expects the layout from HostHandshake: field 3 holds field 1, a signed body with ID,
    /// exchange key and a number in field 4.
    /// </summary>
    public Records Accept(byte[] hostHello, out byte[] response)
    {
        response = null;
        if (closed || used) throw new CryptographicException("Handshake already consumed");
        // Marked used before any parsing, so a hello that fails to parse still consumes the
        // handshake.
        used = true;
        var hello = new Wire.Reader(hostHello);
        hello.Unique(3, 2);
        var outer = hello.Child(3);
        outer.Unique(1, 2);
        // The signature is checked against the certified key before any inner field is trusted.
        var inner = new Wire.Reader(Crypto.VerifySigned(outer.Bytes(1), signingKey));
        inner.Unique(1, 2);inner.Unique(2, 2);inner.Unique(4, 0);
        // The signed ID must equal the target, which blocks replaying another host's hello; field
        // 4 must fit a uint (1 to 4294967295), since it is cast below.
        if (inner.Text(1) != target || inner.Bytes(2).Length != 32 ||
            inner.Number(4) is < 1 or > uint.MaxValue) throw new CryptographicException("Unsupported or substituted exchange");

        // A fresh 32-byte exchange secret per call, so each response has its own agreement and
        // derived key.
        var secret = Crypto.Random(32);
        byte[] writerKey = null, shared = null, derived = null;
        try
        {
            var response1 = Crypto.PublicExchangeKey(secret);
            var hostKey = inner.Bytes(2);
            shared = Crypto.Agreement(secret, hostKey);
            // The agreement output goes through HSalsa with a fixed 16-byte input; the host
            // repeats the same step to get the same derived key.
            derived = Crypto.HSalsa(shared, new byte[16]);
            writerKey = Crypto.Random(32);
            // The random 32-byte writerKey is sealed under the derived key; the host accepts only
            // a 48-byte sealed field.
            var encrypted = Crypto.Seal(writerKey, new byte[24], derived);
            // Response is field 4 holding the viewer's public key, the sealed key and the number
            // 1, which the host requires.
            response = new Wire.Writer().Message(4, new Wire.Writer()
                .Bytes(1, response1).Bytes(2, encrypted).Number(3, 1)).ToArray();
            // The viewer passes false as the fourth argument and the host's field 4 value;
            // HostHandshake passes true and 1.
            return new Records(writerKey, response1, hostKey, false, (uint)inner.Number(4), 1);
        }
        finally { Crypto.Clear(secret);Crypto.Clear(writerKey);Crypto.Clear(shared);Crypto.Clear(derived); }
    }

    /// <summary>
    /// Clears the certified key; later Accept calls throw.
    /// </summary>
    public void Dispose() { closed = true;Crypto.Clear(signingKey); }
}

/// <summary>
/// Host side of the exchange: builds a signed hello at construction and opens the viewer's sealed
/// key once.
/// </summary>
public sealed class HostHandshake : IDisposable
{
    public readonly byte[] Hello;
    /// <summary>
    /// Exchange secret made with the object; Accept clears it, so it serves exactly one response.
    /// </summary>
    private readonly byte[] secret = Crypto.Random(32);
    private readonly byte[] publicKey;
    private bool used, closed;

    /// <summary>
    /// seed is the signing seed whose public key a viewer expects inside this ID's registrar
    /// certificate.
    /// </summary>
    public HostHandshake(string id, byte[] seed)
    {
        if (!IdentityMessage.ValidId(id)) throw new CryptographicException("Invalid ID");
        publicKey = Crypto.PublicExchangeKey(secret);
        // Field 4 is always 1, within the range the viewer requires.
        var body = new Wire.Writer().Text(1, id).Bytes(2, publicKey).Number(4, 1).ToArray();
        var signed = Crypto.Sign(body, seed);
        Hello = new Wire.Writer().Message(3, new Wire.Writer()
            .Bytes(1, signed)).ToArray();
    }

    /// <summary>
    /// The viewer response must come from a ViewerHandshake.Accept that answered this object's
    /// Hello.
    /// </summary>
    public Records Accept(byte[] viewerResponse)
    {
        if (closed || used) throw new CryptographicException("Handshake already consumed");
        used = true;
        byte[] shared = null, derived = null, reader = null;
        try
        {
            var response = new Wire.Reader(viewerResponse);
            // Field 4 wraps the viewer's public key (field 1), sealed key (field 2) and number
            // (field 3).
            response.Unique(4, 2);
            var inner = response.Child(4);
            inner.Unique(1, 2);inner.Unique(2, 2);inner.Unique(3, 0);
            // 32-byte key, 48-byte sealed field and number 1 match what ViewerHandshake.Accept
            // writes.
            if (inner.Bytes(1).Length != 32 || inner.Bytes(2).Length != 48 || inner.Number(3) != 1)
                throw new CryptographicException("Invalid exchange response");
            var viewerKey = inner.Bytes(1);
            shared = Crypto.Agreement(secret, viewerKey);
            derived = Crypto.HSalsa(shared, new byte[16]);
            // Same agreement and HSalsa steps as the viewer; a response built for another hello
            // fails to open here.
            reader = Crypto.Open(inner.Bytes(2), new byte[24], derived);
            // The opened key, the viewer's key and this host's key go to Records with true as the
            // fourth argument.
            return new Records(reader, viewerKey, publicKey, true, 1, 1);
        }
        finally { Crypto.Clear(secret);Crypto.Clear(shared);Crypto.Clear(derived);Crypto.Clear(reader); }
    }

    public void Dispose() { closed = true;Crypto.Clear(secret); }
}

/// <summary>
/// Process-wide limit on password attempts per host ID: 8 per 600-second window, over at most 1024
/// live windows.
/// </summary>
public static class HostPasswordBudget
{
    private static readonly object gate = new();
    /// <summary>
    /// Keyed by ID with ordinal comparison, shared by every HostAuthorization through the gate
    /// lock.
    /// </summary>
    private static readonly Dictionary<string, Window> windows = new(StringComparer.Ordinal);

    private sealed class Window
    {
        public long Started;
        public int Attempts;
    }

    /// <summary>
    /// Returns one attempt after a correct password, so correct logins do not use up the window.
    /// </summary>
    public static void Success(string id)
    {
        lock (gate) if (windows.TryGetValue(id, out var window) && window.Attempts > 0)
            window.Attempts--;
    }

    /// <summary>
    /// Throwing form of TryTake.
    /// </summary>
    public static void Take(string id)
    {
        if (!TryTake(id))
            throw new CryptographicException("Слишком много попыток пароля. Повторите через 10 минут.");
    }

    /// <summary>
    /// Returns false once an ID used 8 attempts in its window; the ninth try inside 600 seconds is
    /// refused until the window ends.
    /// </summary>
    public static bool TryTake(string id)
    {
        if (!IdentityMessage.ValidId(id)) throw new ArgumentException("Invalid host ID");
        lock (gate)
        {
            long now = Stopwatch.GetTimestamp();
            // Stopwatch ticks per second times 600, so the window runs 600 seconds on the
            // monotonic clock.
            long cooldown = Stopwatch.Frequency * 600L;
            // A new or expired window starts over; expired entries of all IDs are pruned only on
            // this path.
            if (!windows.TryGetValue(id, out var state) || now - state.Started >= cooldown)
            {
                var expired = new List<string>();
                foreach (var pair in windows)
                    if (now - pair.Value.Started >= cooldown) expired.Add(pair.Key);
                foreach (string key in expired) windows.Remove(key);
                // Even after pruning, 1024 live windows block any new ID rather than evicting an
                // active one.
                if (windows.Count >= 1024)
                    throw new CryptographicException("Password attempt capacity; retry later");
                state = new Window { Started = now };
                windows[id] = state;
            }
            if (state.Attempts >= 8) return false;
            state.Attempts++;
            return true;
        }
    }
}

/// <summary>
/// Authorization of one incoming session: issues a salted challenge, checks a password proof, then
/// waits for an explicit local Approve before capture or input is allowed.
/// </summary>
public sealed class HostAuthorization : IDisposable
{
    /// <summary>
    /// Only forward moves: Waiting to PendingConsent to Active; any failure, timeout or Dispose
    /// goes to Closed, which is final.
    /// </summary>
    private enum State { Waiting, PendingConsent, Active, Closed }
    private readonly string id;
    private readonly string salt;
    private readonly string challenge;
    /// <summary>
    /// expectedProof and permanentProof are cleared on Approve and on close.
    /// </summary>
    private byte[] expectedProof;
    private byte[] permanentProof;
    private readonly object gate = new();
    private State state = State.Waiting;
    private DateTime deadline;
    /// <summary>
    /// Bumped on every login that reaches consent and on every close, so a consent token is valid
    /// only for the current pending login.
    /// </summary>
    private long generation;
    /// <summary>
    /// Counts logins without a proof plus throttled owner-alternative attempts; more than 3 closes
    /// the session.
    /// </summary>
    private int passwordProbes;
    /// <summary>
    /// Wrong proofs; at 3 the next password login throws and closes.
    /// </summary>
    private int failedProofs;
    private bool control;
    private readonly bool passwordless, ownerApproval;
    private bool permanentAuthenticated;
    /// <summary>
    /// Reports permanent-password login only while pending or active, so a closed session never
    /// reports it.
    /// </summary>
    public bool PermanentAuthenticated { get { lock (gate) return permanentAuthenticated &&
        state is State.PendingConsent or State.Active; } }

    /// <summary>
    /// permanent and legacyVerifier are mutually exclusive ways to supply a second, permanent
    /// credential next to the session password.
    /// </summary>
    public HostAuthorization(string id, char[] password, char[] permanent = null,
        bool passwordless = false, byte[] legacyVerifier = null, byte[] legacySalt = null,
        bool ownerApproval = false)
    {
        if (!IdentityMessage.ValidId(id)) throw new ArgumentException("Invalid ID");
        this.id = id;
        this.passwordless = passwordless;
        // Passwordless mode needs an empty password and no permanent one; it still computes a
        // proof from the empty password.
        if (passwordless && (password.Length != 0 || (permanent?.Length ?? 0) != 0))
            throw new ArgumentException("Manual-only authorization has no password");
        // An imported verifier must be 32 bytes with a 1 to 4096 byte salt and cannot be combined
        // with other credentials.
        if (legacyVerifier != null && (
            passwordless || (permanent?.Length ?? 0) != 0 || legacyVerifier.Length != 32 ||
            legacySalt == null || legacySalt.Length is < 1 or > 4096))
            throw new ArgumentException("Imported permanent credential scope");
        // The imported salt must be valid UTF-8 (the strict decoder throws otherwise) because it
        // is sent as text in Challenge.
        salt = legacyVerifier == null
            ? Convert.ToBase64String(Crypto.Random(16))
            : new UTF8Encoding(false, true).GetString(legacySalt);
        challenge = Convert.ToBase64String(Crypto.Random(32));
        expectedProof = Crypto.PasswordProof(password, Encoding.UTF8.GetBytes(salt),
            Encoding.UTF8.GetBytes(challenge));
        if (permanent?.Length > 0)
            permanentProof = Crypto.PasswordProof(permanent, Encoding.UTF8.GetBytes(salt),
                Encoding.UTF8.GetBytes(challenge));
        // With an imported verifier, the permanent proof is built from the verifier instead of a
        // password.
        if (legacyVerifier != null)
            permanentProof = Crypto.PasswordProofFromVerifier(legacyVerifier,
                Encoding.UTF8.GetBytes(challenge));
        // Passwordless always implies owner approval.
        this.ownerApproval = passwordless || ownerApproval;
        // The session has 90 seconds from construction to reach consent.
        deadline = DateTime.UtcNow.AddSeconds(90);
    }

    public byte[] Challenge
    {
        get { lock (gate)
        {
            Ensure(State.Waiting);
            // Passwordless sessions send empty salt and challenge; field 1001 carries the hints
            // for a permanent credential and owner approval.
            bool usePassword = !passwordless;
            return new Wire.Writer().Message(9, new Wire.Writer()
                .Text(1, usePassword ? salt : "").Text(2, usePassword ? challenge : "")
                .Number(1001,
                    PeerAuthenticationHints.Encode(permanentProof != null, ownerApproval)))
                .ToArray();
        } }
    }

    /// <summary>
    /// Checks the deadline first, so an expired waiting or pending session closes and then fails
    /// the state check.
    /// </summary>
    private void Ensure(State required)
    {
        // Active sessions are not closed by the deadline.
        if (DateTime.UtcNow > deadline && state != State.Active) CloseInternal();
        if (state != required) throw new CryptographicException("Authorization state");
    }

    /// <summary>
    /// Plain login path: no local approval, and throttling always throws.
    /// </summary>
    public HostLoginResult ReceiveLogin(byte[] decryptedLogin, out long token, out string label,
        bool allowFiles = false)
        => ReceiveLoginCore(decryptedLogin, out token, out label, allowFiles, false, false);

    public HostLoginResult ReceiveLogin(byte[] decryptedLogin, out long token, out string label,
        bool allowFiles, bool ownerAlternative)
        => ReceiveLoginCore(decryptedLogin, out token, out label, allowFiles, false,
            ownerAlternative);

    /// <summary>
    /// For logins the owner already allowed on this machine: skips the proof checks and failure
    /// limit and goes straight to pending consent.
    /// </summary>
    public long RequestConsentAfterLocalApproval(byte[] decryptedLogin, out string label,
        bool allowFiles = false)
    {
        ReceiveLoginCore(decryptedLogin, out long token, out label, allowFiles, true, false);
        return token;
    }

    /// <summary>
    /// Returns a result for normal outcomes; any throw closes the session through the catch.
    /// </summary>
    private HostLoginResult ReceiveLoginCore(byte[] decryptedLogin, out long token,
        out string label, bool allowFiles, bool localApproval, bool ownerAlternative)
    {
        lock (gate)
        {
            Ensure(State.Waiting);
            token = 0;label = "";
            try
            {
                // After 3 wrong proofs no further password login is allowed; local approval still
                // can be.
                if (failedProofs >= 3 && !localApproval) throw new CryptographicException("Password attempt limit");
                var outer = new Wire.Reader(decryptedLogin);outer.Unique(7, 2);
                var message = outer.Child(7);message.Unique(1, 2);
                // Field 1 must be this host ID; field 7 needs allowFiles, and fields 8, 15 and 16
                // are always refused.
                if (message.Text(1) != id || (message.Has(7) && !allowFiles) ||
                    message.Has(8) || message.Has(15) || message.Has(16))
                    throw new CryptographicException("Unsupported login mode");
                // Optional fields are checked with Unique only when present.
                foreach (int field in new[] { 2, 4, 5, 6, 7 })
                    if (message.Has(field)) message.Unique(field, 2);
                if (message.Text(4).Length > 128 || message.Text(5).Length > 128)
                    throw new CryptographicException("Peer name limit");
                // Keep the authenticated contact separate from a sanitized
                // device name. Nickname stays the primary line; the exact ID
                // remains an explicit secondary fingerprint.
                label = Sanitize(message.Text(5));
                // Nickname in field 5 first; if it is empty after Sanitize, field 4 is used.
                if (label.Length == 0) label = Sanitize(message.Text(4));
                // Example: nickname "Anna" and field 4 "123456" give the label "Anna\n123456".
                if (IdentityMessage.ValidId(message.Text(4)))
                    label += "\n" + message.Text(4);
                if (!passwordless && !localApproval)
                {
                    var proof = message.Bytes(2);
                    // An empty proof does not count against the 3 wrong-proof limit or the shared
                    // budget.
                    if (proof.Length == 0)
                    {
                        // A new address sends ID/name before it has a password.
                        // Do not close the challenge before local authorization.
                        passwordProbes++;
                        if (passwordProbes > 3) throw new CryptographicException("Password probe limit");
                        return HostLoginResult.AwaitingPassword;
                    }
                    // A proof must be exactly 32 bytes; other sizes close the session.
                    if (proof.Length != 32) throw new CryptographicException("Password proof size");
                    // The shared budget is drawn before comparing, so wrong guesses on this ID
                    // across all sessions count toward the 8.
                    if (!HostPasswordBudget.TryTake(id))
                    {
                        // With an owner alternative, up to 3 throttled attempts return
                        // PasswordThrottled rather than closing.
                        if (ownerAlternative && ++passwordProbes <= 3)
                            return HostLoginResult.PasswordThrottled;
                        throw new CryptographicException("Слишком много попыток пароля. Повторите через 10 минут.");
                    }
                    // Non-short-circuit & and | make both comparisons run; a missing permanent
                    // proof is compared with a zero array and then masked out.
                    bool accepted = Crypto.Equal(expectedProof, proof) & expectedProof.Length != 0;
                    bool permanent = Crypto.Equal(
                        permanentProof ?? new byte[32], proof) & permanentProof != null;
                    // A wrong proof returns without closing, so the peer may retry until
                    // failedProofs reaches 3.
                    if (!(accepted | permanent)) { failedProofs++; return HostLoginResult.WrongPassword; }
                    // Set only when the permanent credential matched.
                    permanentAuthenticated = permanent && permanentProof != null;
                    HostPasswordBudget.Success(id);
                }
                // Consent gets a fresh 60-second deadline.
                state = State.PendingConsent;
                deadline = DateTime.UtcNow.AddSeconds(60);
                // The token is the new generation and must be passed back to Approve.
                token = ++generation;
                return HostLoginResult.ConsentRequired;
            }
            catch { CloseInternal();throw; }
        }
    }

    /// <summary>
    /// Like ReceiveLogin, but any result other than ConsentRequired closes the session and throws.
    /// </summary>
    public long RequestConsent(byte[] decryptedLogin, out string label, bool allowFiles = false)
    {
        lock (gate)
        {
            long token;
            // The lock is re-entered here; C# Monitor locks are reentrant on the same thread.
            if (ReceiveLogin(decryptedLogin, out token, out label, allowFiles) != HostLoginResult.ConsentRequired)
            { CloseInternal();throw new CryptographicException("Password proof required"); }
            return token;
        }
    }

    /// <summary>
    /// Used when a peer never sends a password: ends a still-waiting session and reports whether it
    /// did.
    /// </summary>
    public bool ExpirePasswordWait(Action notify)
    {
        lock (gate)
        {
            if (state != State.Waiting) return false;
            // The session closes even if notify throws.
            try { notify?.Invoke(); } finally { CloseInternal(); }
            return true;
        }
    }

    // Visible text becomes a persistent identifier after consent. Drop
    // control and invisible format characters from peer names.
    private static string Sanitize(string text)
    {
        // Keeps at most 80 characters after filtering, then trims, so the label can end up shorter
        // than 80.
        var result = new StringBuilder();
        foreach (char c in text)
        {
            if (result.Length >= 80) break;
            if (!char.IsControl(c) && char.GetUnicodeCategory(c) != UnicodeCategory.Format)
                result.Append(c);
        }
        return result.ToString().Trim();
    }

    /// <summary>
    /// Grants capture and, if allowControl, input, but only for the token of the current pending
    /// login.
    /// </summary>
    public bool Approve(long token, bool allowControl)
    {
        lock (gate)
        {
            Ensure(State.PendingConsent);
            // A stale token, from an earlier login or issued before a close, closes the session.
            if (token != generation) { CloseInternal();return false; }
            control = allowControl;state = State.Active;
            // Proofs are no longer needed once active; clearing them also keeps later logins from
            // matching.
            Crypto.Clear(expectedProof);Crypto.Clear(permanentProof);
            return true;
        }
    }

    public bool CanCapture { get { lock (gate) return state == State.Active; } }
    /// <summary>
    /// Input requires both an active session and the control flag, which RevokeControl can drop at
    /// any time.
    /// </summary>
    public bool CanInput { get { lock (gate) return state == State.Active && control; } }
    public void RevokeControl() { lock (gate) control = false; }

    private void CloseInternal()
    {
        // Bumping generation voids any outstanding consent token.
        state = State.Closed;control = false;generation++;
        Crypto.Clear(expectedProof);Crypto.Clear(permanentProof);
    }
    public void Dispose() { lock (gate) CloseInternal(); }
}

/// <summary>
/// Opens a stream to a route, directly or through the configured proxy, and returns it ready for
/// the route's own protocol.
/// </summary>
public static class ProxyConnection
{
    public static Stream Open(TcpClient socket, TlsRoute route, int timeout)
    {
        Uri proxy;
        return Open(socket, route, timeout, out proxy);
    }

    /// <summary>
    /// proxy comes back null when the connection is direct.
    /// </summary>
    public static Stream Open(TcpClient socket, TlsRoute route, int timeout, out Uri proxy)
    {
        var options = WindowsProxy.Options;
        proxy = WindowsProxy.Resolve(route, options);
        // With a proxy, the TCP connection goes to the proxy and the route's host and port travel
        // in the proxy request.
        string connectHost = proxy == null ? route.ConnectHost : proxy.DnsSafeHost;
        int connectPort = proxy == null ? route.Port : proxy.Port;
        // HTTPS-only mode refuses any route not on port 443 unless the route is marked Laboratory.
        if (options.HttpsOnly && !route.Laboratory && route.Port != 443)
            throw new IOException("Включён режим HTTPS на порту 443.");
        LinuxAsync.Connect(socket, connectHost, connectPort, timeout,
            proxy == null ? "Connect deadline" : "Proxy connect deadline");
        Stream stream = socket.GetStream();
        stream.ReadTimeout = stream.WriteTimeout = timeout;
        if (proxy != null)
        {
            // A stalled proxy must not wait indefinitely mid-handshake.
            using var handshakeDeadline = new Timer(_ => socket.Close(), null, timeout, Timeout.Infinite);
            // Credentials are sent only in manual mode; otherwise empty strings select no-auth.
            string username = options.Mode == "manual" ? options.Username : "";
            string password = options.Mode == "manual" ? options.Password : "";
            // For an https proxy, TLS is set up with the proxy host first and the CONNECT or
            // SOCKS5 exchange runs inside it.
            if (proxy.Scheme == "https")
            {
                var secure = new SslStream(stream, false);
                try
                {
                    LinuxAsync.Authenticate(secure, proxy.DnsSafeHost, timeout,
                        true, "Proxy TLS deadline");
                    // A TLS session that is not encrypted and signed with at least 128-bit cipher
                    // strength is refused.
                    if (!secure.IsEncrypted || !secure.IsSigned || secure.CipherStrength < 128)
                        throw new AuthenticationException("Proxy TLS required");
                    stream = secure;
                }
                catch { secure.Dispose(); throw; }
            }
            // SOCKS5 for socks5 proxies, HTTP CONNECT for every other scheme.
            if (proxy.Scheme == "socks5") Socks5(stream, route.NetworkHost, route.Port, username, password);
            else Tunnel(stream, route.NetworkHost, route.Port, username, password);
        }
        return stream;
    }

    /// <summary>
    /// Sends an HTTP CONNECT and reads the reply header; on return, the stream carries the tunnel.
    /// </summary>
    internal static void Tunnel(Stream stream, string host, int port,
        string username = "", string password = "")
    {
        // CR, LF, space, slash and @ are rejected so the host cannot break the request line or add
        // headers.
        if (string.IsNullOrEmpty(host) || Uri.CheckHostName(host) == UriHostNameType.Unknown ||
            host.IndexOfAny(new[] { '\r', '\n', ' ', '/', '@' }) >= 0 || port is < 1 or > 65535)
            throw new ArgumentException("CONNECT target");
        // Hosts containing a colon are bracketed as IPv6: "::1" and 443 give "[::1]:443".
        string target = (host.IndexOf(':') >= 0 ? "[" + host + "]" : host) + ":" +
            port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string authorization = "";
        // Basic auth of "user:password" in Base64; the raw bytes are cleared after encoding.
        if (username.Length > 0)
        {
            var raw = Encoding.UTF8.GetBytes(username + ":" + password);
            try { authorization = "Proxy-Authorization: Basic " +
                Convert.ToBase64String(raw) + "\r\n"; }
            finally { Array.Clear(raw, 0, raw.Length); }
        }
        var request = Encoding.ASCII.GetBytes(
            "CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n" +
            authorization + "\r\n");
        try { stream.Write(request, 0, request.Length); stream.Flush(); }
        finally { Array.Clear(request, 0, request.Length); }
        var response = new byte[8192];
        int used = 0;
        // Reads one byte at a time up to the blank line, so no tunneled bytes after the header are
        // consumed.
        do
        {
            int value = stream.ReadByte();
            if (value < 0) throw new EndOfStreamException("Proxy CONNECT response ended");
            // The header must fit 8192 bytes and hold only non-zero ASCII.
            if (used == response.Length || value is < 0 or > 127 || value == 0)
                throw new InvalidDataException("Proxy CONNECT header bounds");
            response[used++] = (byte)value;
        } while (used < 4 || response[used - 4] != 13 || response[used - 3] != 10 ||
                 response[used - 2] != 13 || response[used - 1] != 10);
        // The final CRLFCRLF is dropped before splitting into lines.
        string[] lines = Encoding.ASCII.GetString(response, 0, used - 4).Split(new[] { "\r\n" }, StringSplitOptions.None);
        // Example: "HTTP/1.1 200 Connection established" gives version "HTTP/1.1" and a
        // three-digit status 200.
        string[] fields = lines[0].Split(' ');
        if (fields.Length < 2 || (fields[0] != "HTTP/1.1" && fields[0] != "HTTP/1.0") ||
            fields[1].Length != 3 || !int.TryParse(fields[1],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int status))
            throw new InvalidDataException("Proxy CONNECT status");
        // Every header line needs a name of letters, digits or hyphens before a colon; values are
        // not checked.
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            if (colon <= 0) throw new InvalidDataException("Proxy CONNECT header");
            string name = lines[i][..colon];
            foreach (char c in name) if (!char.IsLetterOrDigit(c) && c != '-')
                throw new InvalidDataException("Proxy CONNECT header name");
        }
        // 407 gets its own message; any other status outside 200 to 299 is a rejection.
        if (status == 407) throw new IOException("Proxy authentication is required (407)");
        if (status is < 200 or > 299)
            throw new IOException("Proxy CONNECT rejected (" +
                status.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
    }

    /// <summary>
    /// Loops until exactly size bytes arrive, since one Read can return fewer; zero means the
    /// stream ended.
    /// </summary>
    private static byte[] Exact(Stream stream, int size)
    {
        var result = new byte[size];
        int offset = 0;
        while (offset < size)
        {
            int count = stream.Read(result, offset, size - offset);
            if (count == 0) throw new EndOfStreamException("Proxy response ended");
            offset += count;
        }
        return result;
    }

    /// <summary>
    /// SOCKS5 CONNECT by domain name, with optional username/password sub-negotiation.
    /// </summary>
    internal static void Socks5(Stream stream, string host, int port,
        string username, string password)
    {
        // Version 5, one method: 0 for no auth or 2 for username/password.
        byte[] greeting = username.Length == 0 ? new byte[] { 5, 1, 0 } : new byte[] { 5, 1, 2 };
        stream.Write(greeting, 0, greeting.Length);
        var selected = Exact(stream, 2);
        // The proxy must pick the single offered method.
        if (selected[0] != 5 || selected[1] != (username.Length == 0 ? 0 : 2))
            throw new IOException("Прокси SOCKS5 отклонил способ авторизации.");
        if (username.Length > 0)
        {
            var userBytes = Encoding.UTF8.GetBytes(username);
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            var authentication = new byte[3 + userBytes.Length + passwordBytes.Length];
            try
            {
                // Each credential is length-prefixed by one byte, so longer than 255 bytes is
                // refused.
                if (userBytes.Length > 255 || passwordBytes.Length > 255)
                    throw new ArgumentException("SOCKS5 credential bounds");
                authentication[0] = 1;
                authentication[1] = (byte)userBytes.Length;
                Array.Copy(userBytes, 0, authentication, 2, userBytes.Length);
                authentication[2 + userBytes.Length] = (byte)passwordBytes.Length;
                Array.Copy(passwordBytes, 0, authentication, 3 + userBytes.Length, passwordBytes.Length);
                stream.Write(authentication, 0, authentication.Length);
                var authenticated = Exact(stream, 2);
                if (authenticated[0] != 1 || authenticated[1] != 0)
                    throw new IOException("Прокси SOCKS5 отклонил логин или пароль.");
            }
            finally { Array.Clear(userBytes, 0, userBytes.Length);
                Array.Clear(passwordBytes, 0, passwordBytes.Length);
                Array.Clear(authentication, 0, authentication.Length); }
        }
        // IdnMapping turns a Unicode host name into its ASCII form, whose length must fit 1 to 253
        // bytes.
        var server = Encoding.ASCII.GetBytes(new System.Globalization.IdnMapping().GetAscii(host));
        if (server.Length is < 1 or > 253) throw new ArgumentException("SOCKS5 destination");
        // Version 5, command 1 (connect), reserved 0, address type 3 (domain), length, name, then
        // port.
        var request = new byte[7 + server.Length];
        request[0] = 5;request[1] = 1;request[2] = 0;request[3] = 3;request[4] = (byte)server.Length;
        Array.Copy(server, 0, request, 5, server.Length);
        // Port is big-endian: 443 is sent as 0x01, 0xBB.
        request[5 + server.Length] = (byte)(port >> 8);
        request[6 + server.Length] = (byte)port;
        stream.Write(request, 0, request.Length);
        var reply = Exact(stream, 4);
        if (reply[0] != 5 || reply[1] != 0 || reply[2] != 0) throw new IOException("Прокси SOCKS5 не открыл соединение.");
        // Bound address length by type: 4 for IPv4, 16 for IPv6, a length byte for a domain; a
        // zero length or unknown type is refused.
        int remainder = reply[3] switch { 1 => 4, 4 => 16, 3 => Exact(stream, 1)[0], _ => -1 };
        if (remainder < 1) throw new InvalidDataException("SOCKS5 reply address");
        // Reads and discards the bound address and 2-byte port, leaving the stream at the tunneled
        // data.
        Exact(stream, remainder + 2);
    }
}
