/*
 * Decides whether a TLS connection through a proxy may be accepted when its chain ends at the
 * bundled root, or at a root whose revocation could not be checked. Each such proxy-and-root pair
 * needs user approval. Routes that are not eligible go to TlsChannel.Validate unchanged. When
 * consent is needed, Validate records "proxyUri|rootHash" as pending and fails. Approve then
 * persists that request through the callback given to Configure and marks it approved, after which
 * the same request passes. approved, pending and save are shared under gate.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace SoldeLin.Compatibility
{
    // This root is not publicly trusted by .NET/Windows. Do not import it into
    // the Windows root store: acceptance is intentionally limited to a matched
    // proxy endpoint and supplied official platform leaf.
    public static class SchoolNetworkTrust
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the bundled certificate's raw bytes. Validate throws if the
        /// embedded certificate does not hash to it.
        /// </summary>
        public const string RostelecomFingerprint =
            "6b8b9095712c215725210115df3f65da6e4b7e835779b81c473c30cb7cd86da8";
        private const string CertificateBase64 =
            "MIICwTCCAiKgAwIBAgIJAI3Ml117n/X6MAoGCCqGSM49BAMDMHkxCzAJBgNVBAYTAlJVMRwwGgYDVQQIDBM3OCBTYWludCBQZXRlcnNidXJnMQ8wDQYDVQQHDAZNb3Njb3cxGjAYBgNVBAoMEVBKU0MgIlJvc3RlbGVjb20iMR8wHQYDVQQDDBZDQSBSb290IFNvY2lhbCBPYmplY3RzMB4XDTE5MTEwNjAxNTA0NVoXDTI5MTEwMzAxNTA0NVoweTELMAkGA1UEBhMCUlUxHDAaBgNVBAgMEzc4IFNhaW50IFBldGVyc2J1cmcxDzANBgNVBAcMBk1vc2NvdzEaMBgGA1UECgwRUEpTQyAiUm9zdGVsZWNvbSIxHzAdBgNVBAMMFkNBIFJvb3QgU29jaWFsIE9iamVjdHMwgZswEAYHKoZIzj0CAQYFK4EEACMDgYYABAEbKxoCuZPpMmAFNIE3Lj/r3zhz3uNwroB2Z3abEKPIxOr034qk2viP6GS6dGK7ePO5qgBjBgUY8vYGUjpvqGaD6gD126FAsEa1PxnVo+NW3Uo4iixWORbkh9+eJTDv9NtcIV1yG7wsLXVQJ0l9xToTzZTmwJ4T7ToJpSDockatG9cJpKNQME4wHQYDVR0OBBYEFLCFD/DFMazmicEPOblGm3izWGxBMB8GA1UdIwQYMBaAFLCFD/DFMazmicEPOblGm3izWGxBMAwGA1UdEwQFMAMBAf8wCgYIKoZIzj0EAwMDgYwAMIGIAkIBLFq8dnmqvBQl7dM++WmlxDO6Vtnc602VtsRsVfI6wYJdy9o34ajkxr02fFqYsmUhN/0HYIUJkbl/3P+/dfle+h8CQgE8MCDOFPnwcOQHtx//aOADv4kv3id7pL32kOIJDFxVlHaSwdEHb9ZD3zbTjlaJdiOEt0fW5bH24psmqK5aYsSOvQ==";

        private static readonly object gate = new object();
        /// <summary>
        /// Both start empty, and ValidKey rejects an empty string, so nothing is approved until
        /// Configure or Approve sets a value.
        /// </summary>
        private static string approved = "";
        private static string pending = "";
        private static Action<string> save;

        /// <summary>
        /// Clears any pending request and replaces the persistence callback. An invalid stored
        /// value leaves nothing approved.
        /// </summary>
        public static void Configure(string value, Action<string> persist)
        {
            lock (gate)
            {
                approved = ValidKey(value) ? value : "";
                pending = "";
                save = persist;
            }
        }
        public static string Pending { get { lock (gate) return pending; } }
        public static bool IsApproved(string request)
        {
            lock (gate) return ValidKey(request) && approved == request;
        }
        /// <summary>
        /// Ignores a request that is already approved; otherwise it replaces any earlier pending
        /// request.
        /// </summary>
        public static void Notify(string request)
        {
            if (!ValidKey(request)) throw new ArgumentException("Network trust request");
            lock (gate)
                if (request != approved) pending = request;
        }
        /// <summary>
        /// Accepts only the request that is currently pending, so a replaced or stale request
        /// throws. save runs before approved changes, so if save throws, the approval is not
        /// applied.
        /// </summary>
        public static void Approve(string request)
        {
            lock (gate)
            {
                if (!ValidKey(request) || pending != request)
                    throw new InvalidOperationException("Network trust request expired");
                save?.Invoke(request);
                approved = request;
                pending = "";
            }
        }
        public static bool IsRostelecom(string request)
        {
            return ValidKey(request) && request.EndsWith("|" +
                RostelecomFingerprint, StringComparison.Ordinal);
        }
        /// <summary>
        /// Requires an absolute http, https or socks5 URI with no user info, query or fragment and
        /// a path of "/", then '|' and exactly 64 lowercase hex digits. For example, a first '|' at
        /// index 20 requires a total length of 85.
        /// </summary>
        private static bool ValidKey(string value)
        {
            if (value == null || value.Length > 512) return false;
            int separator = value.IndexOf('|');
            // Reject path ambiguity and pin the exact fixed-width lowercase
            // certificate-chain digest.
            if (separator < 1 || value.Length - separator != 65)
                return false;
            Uri proxy;
            if (!Uri.TryCreate(value.Substring(0, separator),
                    UriKind.Absolute, out proxy) ||
                (proxy.Scheme != "http" && proxy.Scheme != "https" && proxy.Scheme != "socks5") ||
                proxy.UserInfo.Length != 0 || proxy.AbsolutePath != "/" ||
                proxy.Query.Length != 0 || proxy.Fragment.Length != 0)
                return false;
            // Uppercase hex is rejected. Hash produces lowercase, so matching is an exact ordinal
            // comparison.
            for (int i = separator + 1; i < value.Length; i++)
                if (!Uri.IsHexDigit(value[i]) || char.IsUpper(value[i]))
                    return false;
            return true;
        }
        /// <summary>
        /// Resolves the proxy for this route through WindowsProxy.Resolve.
        /// </summary>
        internal static bool Eligible(TlsRoute route)
        {
            return Eligible(route, WindowsProxy.Resolve(route));
        }
        /// <summary>
        /// True only for an unpinned, non-laboratory route on port 443 to one fixed host and a
        /// listed set of paths, and only when a proxy is in use.
        /// </summary>
        public static bool Eligible(TlsRoute route, Uri selectedProxy)
        {
            return !route.Laboratory && route.Pin == null && route.Port == 443 &&
                route.Host.Equals("soldelin.example", StringComparison.OrdinalIgnoreCase) &&
                (route.Path.StartsWith("/connect/v1/", StringComparison.Ordinal) ||
                    route.Path == "/account/v1/" ||
                    route.Path.StartsWith("/updates/", StringComparison.Ordinal) ||
                    route.Path.StartsWith("/releases/", StringComparison.Ordinal) ||
                    route.Path == "/SoldeLin.msi") &&
                selectedProxy != null;
        }
        /// <summary>
        /// Requests revocation checking only for unpinned routes that this class does not handle
        /// itself.
        /// </summary>
        public static bool CheckRevocation(TlsRoute route)
        {
            return route.Pin == null && !Eligible(route);
        }
        public static bool CheckRevocation(TlsRoute route, Uri selectedProxy)
        {
            return route.Pin == null && !Eligible(route, selectedProxy);
        }
        // exact lowercase SHA-256 of X509Certificate.RawData.
        internal static string Hash(X509Certificate2 value)
        {
            return BitConverter.ToString(Crypto.Sha256(value.RawData))
                .Replace("-", "").ToLowerInvariant();
        }

        public static bool Validate(TlsRoute route,
            X509Certificate certificate, X509Chain supplied, SslPolicyErrors errors)
        {
            return Validate(route, certificate, supplied, errors,
                WindowsProxy.Resolve(route));
        }

        public static bool Validate(TlsRoute route,
            X509Certificate certificate, X509Chain supplied, SslPolicyErrors errors,
            Uri selectedProxy)
        {
            if (!Eligible(route, selectedProxy)) return TlsChannel.Validate(route, certificate, supplied, errors);
            // Only chain errors are tolerated here. A missing certificate or any other policy
            // error fails.
            if (certificate == null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                return false;
            using (var leaf = new X509Certificate2(certificate))
            using (var schoolRoot = new X509Certificate2(Convert.FromBase64String(CertificateBase64)))
            {
                if (Hash(schoolRoot) != RostelecomFingerprint)
                    throw new InvalidDataException("School root fingerprint");
                string rootHash; bool consent;
                // Fails when the chain does not validate at all. consent reports whether user
                // approval is still needed for the root that was reached.
                if (!ValidateChain(leaf, supplied, schoolRoot, out rootHash, out consent))
                    return false;
                // A chain that built cleanly to some other root, with known revocation status,
                // passes without consent.
                if (!consent) return true;
                // Pairs the proxy URI with the built chain's root hash, so one approval covers
                // exactly one proxy and one root.
                var request = selectedProxy.AbsoluteUri + "|" + rootHash;
                lock (gate)
                {
                    if (approved == request) return true;
                    // Overwrites any earlier pending request, so the latest failed connection is
                    // the one offered for approval.
                    pending = request;
                    return false;
                }
            }
        }
        /// <summary>
        /// Builds a fresh chain with online revocation checking (root excluded), a 1 s retrieval
        /// timeout and the server-authentication usage. The bundled root and the supplied elements
        /// are added only as extra certificates.
        /// </summary>
        internal static bool ValidateChain(X509Certificate2 leaf,
            X509Chain supplied, X509Certificate2 schoolRoot,
            out string rootHash, out bool consent)
        {
            rootHash = ""; consent = false;
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(1);
                chain.ChainPolicy.ApplicationPolicy.Add(
                    new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
                chain.ChainPolicy.ExtraStore.Add(schoolRoot);
                if (supplied != null)
                    foreach (X509ChainElement element in supplied.ChainElements)
                        chain.ChainPolicy.ExtraStore.Add(element.Certificate);
                // Build's return value is ignored, and ChainStatus is examined below instead.
                chain.Build(leaf);
                if (chain.ChainElements.Count == 0) return false;
                rootHash = Hash(chain.ChainElements[chain.ChainElements.Count - 1].Certificate);
                bool schoolRootMatched = rootHash == Hash(schoolRoot);
                bool inconclusive = false;
                foreach (var status in chain.ChainStatus)
                {
                    var flags = status.Status;
                    // Unknown or offline revocation is not fatal, but it forces consent.
                    if ((flags & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0)
                        inconclusive = true;
                    flags &= ~(X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation);
                    // The exact fingerprint remains the authority.
                    if (schoolRootMatched) flags &= ~X509ChainStatusFlags.UntrustedRoot;
                    // Any remaining status flag rejects the chain.
                    if (flags != X509ChainStatusFlags.NoError) return false;
                }
                // Every element, the root included, must be inside its validity period in UTC.
                var now = DateTime.UtcNow;
                foreach (X509ChainElement element in chain.ChainElements)
                    if (now < element.Certificate.NotBefore.ToUniversalTime() ||
                        now > element.Certificate.NotAfter.ToUniversalTime())
                        return false;
                // Consent is needed when the chain ends at the bundled root or when revocation was
                // inconclusive.
                consent = schoolRootMatched || inconclusive;
                return true;
            }
        }
    }
}
