/*
 * Describes TLS endpoints and the fixed set of routes a client may use, with every constraint
 * enforced in the constructors. A TlsRoute checks its host, port, path and optional pin, confines
 * laboratory routes to loopback, and limits any fallback chain to routes in the same trust scope.
 * A RouteTable groups the registration, directory, optional traversal and named relay routes,
 * requiring them all to share one laboratory setting, and resolves relay names announced by peers
 * to those approved routes.
 */
namespace SoldeLin.Compatibility;

public sealed class TlsRoute
{
    public readonly string Host,Path;public readonly string? Pin;
    public readonly string NetworkHost;
    public readonly int Port;public readonly bool Laboratory;
    public readonly TlsRoute? Fallback;
    public readonly bool RequireIdentityProof;
    public readonly bool PublicRevocationFallback;
    /// <summary>
    /// laboratory defaults to true, so callers targeting non-loopback hosts must pass false
    /// explicitly or construction throws.
    /// </summary>
    public TlsRoute(string host,int port,string path,string? pin=null,bool laboratory=true,bool requireIdentityProof=false,
        TlsRoute? fallback=null,string? networkHost=null,bool publicRevocationFallback=false)
    {
        if(string.IsNullOrEmpty(host)||Uri.CheckHostName(host)==UriHostNameType.Unknown||host.IndexOfAny(['\r','\n','/','@'])>=0)
        {throw new ArgumentException("Invalid endpoint host");}
        if(port is<1 or>65535||string.IsNullOrEmpty(path)||path.Length>128||!path.StartsWith("/")||path.IndexOfAny(['\r','\n',' ','?','#'])>=0)
        {throw new ArgumentException("Invalid endpoint");}
        if(laboratory&&host is not ("localhost"or"127.0.0.1"or"::1")){throw new ArgumentException("Laboratory must use loopback");}
        // A pin must be 64 hex digits and is stored lowercase, so comparisons elsewhere can be
        // case-sensitive.
        if(pin is not null&&(pin.Length!=64||!IsHex(pin))){throw new ArgumentException("Invalid certificate pin");}
        int routes=0;
        // At most two fallback routes may follow, and each must share this route's laboratory and
        // identity-proof settings.
        for(TlsRoute? route=fallback;route is not null;route=route.Fallback)
        {if(++routes>2||route.Laboratory!=laboratory||route.RequireIdentityProof!=requireIdentityProof){throw new ArgumentException("Fallback trust scope");}}
        if(networkHost is not null&&(string.IsNullOrEmpty(networkHost)||Uri.CheckHostName(networkHost)==UriHostNameType.Unknown||
           networkHost.IndexOfAny(['\r','\n','/','@'])>=0)){throw new ArgumentException("Invalid network endpoint");}
        if(laboratory&&networkHost is not null&&networkHost is not ("localhost"or"127.0.0.1"or"::1")){throw new ArgumentException("Laboratory network endpoint must use loopback");}
        Fallback=fallback;
        // NetworkHost defaults to Host; Host is still the name used for the TLS handshake.
        Host=host;NetworkHost=networkHost??host;Port=port;Path=path;Pin=pin?.ToLowerInvariant();Laboratory=laboratory;RequireIdentityProof=requireIdentityProof;PublicRevocationFallback=publicRevocationFallback;
    }
    static bool IsHex(string value){foreach(char c in value){if(!Uri.IsHexDigit(c)){return false;}}return true;}
    /// <summary>
    /// Laboratory routes always connect to IPv4 loopback, whatever host they name.
    /// </summary>
    internal string ConnectHost=>Laboratory?"127.0.0.1":NetworkHost;
}
/// <summary>Immutable rendezvous endpoints.</summary>
public sealed class RouteTable
{
    public readonly TlsRoute Registration;
    public readonly TlsRoute Directory;
    public readonly TraversalRoute? Traversal;
    readonly Dictionary<string,TlsRoute> relays;
    /// <summary>
    /// Between 1 and 16 relays are required, and every route must match the registration's
    /// laboratory setting.
    /// </summary>
    public RouteTable(TlsRoute registration,TlsRoute directory,IDictionary<string,TlsRoute> relays,TraversalRoute? traversal=null)
    {
        if(registration is null||directory is null||relays is null||relays.Count<1||relays.Count>16){throw new ArgumentException("Route table");}
        Registration=registration;Directory=directory;Traversal=traversal;
        // The relays are copied into a private ordinal dictionary, so later changes to the
        // caller's dictionary have no effect.
        this.relays=new Dictionary<string,TlsRoute>(StringComparer.Ordinal);
        if(traversal is not null&&traversal.Laboratory!=registration.Laboratory){throw new ArgumentException("Traversal scope mismatch");}
        foreach(var item in relays)
        {
            if(string.IsNullOrEmpty(item.Key)||item.Key.Length>128||item.Value is null||item.Value.Laboratory!=registration.Laboratory)
            {throw new ArgumentException("Relay entry");}
            this.relays.Add(item.Key,item.Value);
        }
        if(directory.Laboratory!=registration.Laboratory){throw new ArgumentException("Mixed laboratory configuration");}
    }
    /// <summary>
    /// Announced relay names are used only when they match an approved key exactly; null or unknown
    /// names throw InvalidDataException.
    /// </summary>
    public TlsRoute Relay(string? advertised)
    {
        TlsRoute route;
        if(advertised is null||!relays.TryGetValue(advertised,out route!)){throw new InvalidDataException("Unapproved relay endpoint");}
        return route;
    }
    public string[] RelayNames
    {
        // Returns a new array sorted by ordinal order, so the listing order stays stable.
        get{var names=new List<string>(relays.Keys);names.Sort(StringComparer.Ordinal);return names.ToArray();}
    }
}
