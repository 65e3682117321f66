/*
 * Rewrites routes for the fixed origin host while the process-wide switch is on. Directory paths
 * are shortened and chained behind port 21122 routes that end at the 443 route, HTTP requests get
 * the same chain, and the revocation list gains two sources. When the switch is off, Prefer
 * returns its input, Eligible is false and HttpRoute throws.
 */
namespace SoldeLin.Compatibility;

/// <summary>Origin switch for the stable directory names.</summary>
public static class DirectServices
{
    /// <summary>
    /// Volatile, so a Configure call on one thread is seen by later reads on other threads without
    /// a lock.
    /// </summary>
    static volatile bool enabled;

    public static bool Enabled { get { return enabled; } }

    public static void Configure(bool value)
    {
        enabled = value;
    }

    // Only stable names.
    public static TlsRoute Prefer(TlsRoute original)
    {
        if (!enabled || original.Laboratory || original.Pin != null ||
            !string.Equals(original.Host, "soldelin.example", StringComparison.OrdinalIgnoreCase))
        {
            return original;
        }
        string path = original.Path;
        // Long and short forms of the four paths become the same; for example "/connect/v1/id"
        // becomes "/id". Any other path leaves the route untouched.
        if (path == "/connect/v1/issue-host-id") path = "/host-id";
        else if (path == "/connect/v1/id") path = "/id";
        else if (path == "/connect/v1/presence") path = "/presence";
        else if (path == "/connect/v1/relay") path = "/relay";
        else if (path != "/host-id" && path != "/id" && path != "/presence" && path != "/relay")
        {
            return original;
        }
        // Searches the route itself and then its Fallback chain for the first port 443 entry; if
        // there is none, the original is kept.
        TlsRoute fallback = original;
        while (fallback != null && fallback.Port != 443) fallback = fallback.Fallback;
        return fallback == null ? original : Routes(path, fallback);
    }

    public static bool Eligible(Uri uri)
    {
        return enabled && uri != null && uri.Scheme == "https" && uri.Port == 443 &&
            uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
            string.Equals(uri.Host, "soldelin.example", StringComparison.OrdinalIgnoreCase);
    }

    public static TlsRoute HttpRoute(Uri uri)
    {
        if (!Eligible(uri)) throw new ArgumentException("Direct service origin");
        string path = uri.AbsolutePath;
        if (path == "/sync/device-time") path = "/account/v1/device-time";
        else if (path == "/sync/device-plan") path = "/account/v1/device-plan";
        // The 21122 routes get the path as requested, and only the 443 route carries the rewritten
        // /account/v1 form.
        return Routes(uri.AbsolutePath,
            new TlsRoute("soldelin.example", 443, path, null, false, false, null, null, true));
    }

    /// <summary>
    /// Nests three routes: the returned one by name on 21122 carries direct, which uses the literal
    /// address on the same port and carries legacy last. The proof requirement is copied from
    /// legacy.
    /// </summary>
    static TlsRoute Routes(string path, TlsRoute legacy)
    {
        TlsRoute direct = new TlsRoute("soldelin.example", 21122, path, null, false,
            legacy.RequireIdentityProof, legacy, "203.0.113.10", true);
        return new TlsRoute("soldelin.example", 21122, path, null, false,
            legacy.RequireIdentityProof, direct, null, true);
    }

    public static Uri[] RevocationEndpoints
    {
        get
        {
            if (!enabled)
            {
                return new[] { new Uri("http://soldelin.example/.well-known/soldelin-crl/v1.bundle") };
            }
            // When enabled, the two port 21123 sources come before the default-port URI.
            return new[]
            {
                new Uri("http://soldelin.example:21123/.well-known/soldelin-crl/v1.bundle"),
                new Uri("http://203.0.113.10:21123/.well-known/soldelin-crl/v1.bundle"),
                new Uri("http://soldelin.example/.well-known/soldelin-crl/v1.bundle")
            };
        }
    }
}
