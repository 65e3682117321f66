using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace SoldeLin.Compatibility;

/// <summary>
/// Blocking connect and TLS handshake with a hard deadline. The async calls take a cancellation
/// token, so no wait handle outlives its operation; on the deadline the socket or stream is closed
/// and TimeoutException carries the caller's message.
/// </summary>
public static class LinuxAsync
{
    public static void Connect(TcpClient socket, string host, int port, int timeoutMs, string deadlineMessage)
    {
        using var deadline = new CancellationTokenSource(timeoutMs);
        try { socket.ConnectAsync(host, port, deadline.Token).AsTask().GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { socket.Close(); throw new TimeoutException(deadlineMessage); }
    }
    public static void Authenticate(SslStream stream, string targetHost, int timeoutMs, bool checkRevocation, string deadlineMessage)
    {
        using var deadline = new CancellationTokenSource(timeoutMs);
        var options = new SslClientAuthenticationOptions { TargetHost = targetHost, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = checkRevocation ? X509RevocationMode.Online : X509RevocationMode.NoCheck };
        try { stream.AuthenticateAsClientAsync(options, deadline.Token).GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { stream.Dispose(); throw new TimeoutException(deadlineMessage); }
    }
    /// <summary>A dual-stack socket reports IPv4 peers as mapped IPv6; they are given back as IPv4.</summary>
    public static IPEndPoint LocalEndpoint(TcpClient socket)
    {
        var local = (IPEndPoint)socket.Client.LocalEndPoint!;
        return local.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(local.Address.MapToIPv4(), local.Port) : local;
    }
}
