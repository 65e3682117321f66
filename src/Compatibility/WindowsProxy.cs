using SoldeLin.Linux;

namespace SoldeLin.Compatibility;

/// <summary>
/// The proxy settings every connection reads: system (the desktop's settings through
/// DesktopProxy), manual, or direct. Laboratory routes never use a proxy.
/// </summary>
public static class WindowsProxy
{
    static readonly object gate = new();
    static ProxyOptions options = new();
    public static ProxyOptions Options { get { lock (gate) return options.Copy(); } }
    public static void SetOptions(ProxyOptions value)
    {
        value.Validate();
        lock (gate) options = value.Copy();
        DesktopProxy.Clear();
    }
    public static Uri? Resolve(TlsRoute route) => Resolve(route, Options);
    /// <summary>Null means a direct connection.</summary>
    public static Uri? Resolve(TlsRoute route, ProxyOptions options)
    {
        if (route.Laboratory || options.Mode == "direct") return null;
        if (options.Mode == "manual") return options.Endpoint;
        return DesktopProxy.Resolve(new Uri("https://" + (route.NetworkHost.Contains(':') ? "[" + route.NetworkHost + "]" : route.NetworkHost) + ":" + route.Port + "/"));
    }
    /// <summary>In HTTPS-only mode the first port-443 route of the fallback chain is taken.</summary>
    public static TlsRoute PreferHttps(TlsRoute route)
    {
        if (!OnlyHttps(route)) return route;
        for (TlsRoute? fallback = route; fallback != null; fallback = fallback.Fallback) if (fallback.Port == 443) return fallback;
        return route;
    }
    /// <summary>True when only HTTPS on port 443 may be used, so direct TCP paths are skipped.</summary>
    public static bool OnlyHttps(TlsRoute route) => Options.HttpsOnly && !route.Laboratory;
}
