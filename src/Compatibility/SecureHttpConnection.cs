/*
 * Opens a TLS stream to a route, optionally through a proxy, with two recovery paths. When the
 * first handshake fails only because revocation data was unreachable on an eligible route, it
 * fetches mirrored revocation lists and reconnects once using them. When connecting fails for
 * transport reasons and the server's certificate was never rejected, it retries on the route's
 * fallback. The validation callback records rejection and revocation retry state on the instance,
 * and Open reads that state after Connect throws.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace SoldeLin.Compatibility;

public sealed class SecureHttpConnection:IDisposable
{
    /// <summary>
    /// Stream and Route are set by Connect and are not valid until it has run.
    /// </summary>
    TcpClient? socket;public SslStream Stream{get;private set;}=null!;public TlsRoute Route{get;private set;}=null!;
    /// <summary>
    /// retryRevocation says a mirror-assisted retry is worthwhile; rejected says the certificate
    /// validator refused the peer, which blocks the fallback route.
    /// </summary>
    bool retryRevocation,rejected;
    public void Dispose(){if(socket is not null){socket.Close();}Stream?.Dispose();}
    /// <summary>
    /// Recursion through fallbacks is bounded because a TlsRoute allows at most two chained
    /// fallbacks.
    /// </summary>
    public static SecureHttpConnection Open(TlsRoute route,int timeout,CancellationToken cancellation)
    {
        route=WindowsProxy.PreferHttps(route);
        var connection=new SecureHttpConnection();
        try
        {
            try{connection.Connect(route,timeout,cancellation,null);}
            catch(Exception first) when(connection.retryRevocation&&(first is TimeoutException or AuthenticationException))
            {
                connection.Dispose();
                var lists=PublicRevocationMirror.GetLists(timeout);
                // Without mirror lists the original handshake or timeout error is rethrown
                // unchanged.
                if(lists is null){throw;}
                connection=new SecureHttpConnection();connection.Connect(route,timeout,cancellation,lists);
            }
            return connection;
        }
        catch(Exception first)
        {
            // Authentication and data-format errors never fall back, so a refused certificate
            // cannot be bypassed by switching to another route.
            bool canFallback=route.Fallback is not null&&!connection.rejected&&first is not AuthenticationException and not InvalidDataException &&
                            (first is SocketException or TimeoutException or IOException or ObjectDisposedException);
            connection.Dispose();
            // A cancelled caller gets a cancellation exception here rather than a fallback
            // attempt.
            cancellation.ThrowIfCancellationRequested();
            if(!canFallback){throw;}
            return Open(route.Fallback!,timeout,cancellation);
        }
    }
    void Connect(TlsRoute route,int timeout,CancellationToken cancellation,IReadOnlyList<byte[]>? lists)
    {
        cancellation.ThrowIfCancellationRequested();Route=route;socket=new TcpClient{NoDelay=true,ReceiveTimeout=timeout,SendTimeout=timeout};
        // Cancellation closes the socket, which unblocks any connect, proxy exchange or handshake
        // in progress.
        using var registration=cancellation.Register(socket.Close);
        Stream base_=ProxyConnection.Open(socket,route,timeout,out Uri? proxy);
        var revocationEligible=PublicRevocationMirror.IsEligible(route,proxy);
        // Mirror lists may only be used on a direct connection to the eligible host.
        if(lists is not null&&!revocationEligible){throw new AuthenticationException("Revocation source scope");}
        Stream=new SslStream(base_,false,delegate(object _,System.Security.Cryptography.X509Certificates.X509Certificate? cert,
                             System.Security.Cryptography.X509Certificates.X509Chain? chain,SslPolicyErrors errors)
        {
            // Without lists the usual trust policy decides; with lists the mirror validator
            // decides, and it requires no other policy error.
            bool allowed=lists is null?SchoolNetworkTrust.Validate(route,cert,chain,errors,proxy):
                                         PublicRevocationMirror.Validate(cert!,chain!,errors,lists);
            if(!allowed)
            {
                rejected=true;
                retryRevocation=lists is null&&revocationEligible&&PublicRevocationMirror.IsRevocationUnavailable(chain,errors);
            }
            return allowed;
        });
        try
        {
            // Platform revocation checking is turned off when mirror lists are supplied, since
            // those lists take its place.
            LinuxAsync.Authenticate(Stream,route.Host,timeout,lists is null&&SchoolNetworkTrust.CheckRevocation(route,proxy),"HTTP TLS deadline");
        }
        catch(TimeoutException){retryRevocation=lists is null&&revocationEligible&&!rejected;throw;}
        // The negotiated session must be encrypted, signed and use at least a 128-bit cipher, or
        // the connection is refused after the handshake.
        if(!Stream.IsEncrypted||!Stream.IsSigned||Stream.CipherStrength<128){throw new AuthenticationException("Protected HTTP TLS required");}
        Stream.ReadTimeout=Stream.WriteTimeout=timeout;
    }
}
