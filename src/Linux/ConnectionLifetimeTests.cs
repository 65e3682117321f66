/*
 * Exercises real loopback sockets and reports each outcome through the check callback as a pass
 * flag and a description. It checks that IPv4 and IPv6 channel local endpoints are reported
 * correctly and that only IPv4 ones round-trip through RendezvousAddress. It also covers a TLS
 * directory invitation that opens a direct channel, 4000 plain echo connects through
 * ProxyConnection, and 32 pinned TLS 1.2 handshakes. Last, it checks that a handshake against a
 * silent peer times out. Each server runs on a background thread or task, and its first exception
 * is surfaced after the client loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;
internal static class ConnectionLifetimeTests
{
    /// <summary>
    /// A failure inside a client loop throws out of Run instead of calling check, so later sections
    /// do not run.
    /// </summary>
    internal static void Run(Action<bool,string> check)
    {
        // Port 0 takes an ephemeral port, which is read back from LocalEndpoint.
        using (TcpListener ipv4 = new TcpListener(IPAddress.Loopback,0)) {
            ipv4.Start();int port=((IPEndPoint)ipv4.LocalEndpoint).Port;
            using(TcpClient client=new TcpClient()){
                using(CancellationTokenSource broker=new CancellationTokenSource(3000)){
                    // The accept is started before connecting so the pending connection is picked
                    // up; the 3000 ms token cancels it if nothing arrives.
                    ValueTask<TcpClient>accepted=ipv4.AcceptTcpClientAsync(broker.Token);
                    LinuxAsync.Connect(client,"127.0.0.1",port,3000,"QA mapped IPv4 connect");
                    TcpClient served=accepted.GetAwaiter().GetResult();
                    try{
                        // The channel is used only to read LocalEndpoint; no data is exchanged
                        // over it.
                        using(TlsChannel channel=TlsChannel.AcceptTcp(client,null)){
                            IPEndPoint actual=(IPEndPoint)client.Client.LocalEndPoint,observed=channel.LocalEndpoint;
                            check(observed.AddressFamily==AddressFamily.InterNetwork && observed.Address.Equals(IPAddress.Loopback)&&observed.Port==actual.Port,"Real dual-stack IPv4 socket retains its address and port in the IPv4 rendezvous representation");
                            // Encoding the endpoint and decoding it with true must give back an
                            // equal endpoint.
                            check(RendezvousAddress.Decode(RendezvousAddress.Encode(observed),true).Equals(observed),"A real string-host TCP socket can publish and recover its local rendezvous candidate");
                            // The observed address must be usable to bind a new listener, with
                            // backlog 2 and an ephemeral port.
                            using(TcpListener directDestination=new TcpListener(observed.Address,0)){directDestination.Start(2);check(((IPEndPoint)directDestination.LocalEndpoint).Address.Equals(IPAddress.Loopback),"An IPv4 directory connection can open the incoming direct listener on Linux");}
                        }
                    }finally{if(served!=null)served.Dispose();}
                }
            }
        }
        // Without OS IPv6 support this block is skipped and reports no check at all.
        if(Socket.OSSupportsIPv6){
            using(TcpListener ipv6=new TcpListener(IPAddress.IPv6Loopback,0)){
                ipv6.Start();int port=((IPEndPoint)ipv6.LocalEndpoint).Port;
                using(TcpClient client=new TcpClient(AddressFamily.InterNetworkV6)){
                    using(CancellationTokenSource broker=new CancellationTokenSource(3000)){
                        ValueTask<TcpClient>accepted=ipv6.AcceptTcpClientAsync(broker.Token);
                        LinuxAsync.Connect(client,"::1",port,3000,"QA IPv6 connect");
                        // The accepted server-side client is disposed together with the channel.
                        using(accepted.GetAwaiter().GetResult())         using(TlsChannel channel=TlsChannel.AcceptTcp(client,null)){
                            IPEndPoint observed=channel.LocalEndpoint;
                            // Only ArgumentException counts as rejection; any other exception
                            // escapes the test.
                            bool rejected=false;try{RendezvousAddress.Encode(observed);}catch(ArgumentException){rejected=true;}
                            check(observed.Address.Equals(IPAddress.IPv6Loopback)&&observed.AddressFamily==AddressFamily.InterNetworkV6 && rejected,"Genuine IPv6 is preserved and remains outside the IPv4 rendezvous protocol");
                        }
                    }
                }
            }        }
        DirectInvitation(check);
        // The background server handles exactly 4000 connections. Each time it reads one byte and
        // replies with it XOR 0x5A, and it keeps the first exception in failed.
        using(TcpListener listener=new TcpListener(IPAddress.Loopback,0)){ listener.Start(); int port=((IPEndPoint)listener.LocalEndpoint).Port; Exception failed=null; Thread server=new Thread(()=>{try{for(int i=0;i<4000;i++){ using TcpClient socket=listener.AcceptTcpClient(); socket.ReceiveTimeout=socket.SendTimeout=3000; var s=socket.GetStream(); int value=s.ReadByte(); if(value<0)throw new EndOfStreamException(); s.WriteByte((byte)(value^0x5A)); }}catch(Exception ex){failed=ex;}}){IsBackground=true}; server.Start();
            // Each connect uses a fresh TcpClient and a route with no pin. Example: i=300 sends
            // byte 0x2C, and the expected reply is (byte)(300^0x5A) = 0x76, which is 0x2C^0x5A.
            try{ var route=new TlsRoute("127.0.0.1",port,"/private-echo",null,true,false,null,null,false); for(int i=0;i<4000;i++){using TcpClient client=new TcpClient(); using var stream=ProxyConnection.Open(client,route,3000); stream.WriteByte((byte)i); if(stream.ReadByte()!=(byte)(i^0x5A)) throw new IOException("Private connect echo");}
                 // Join returns false if the server has not finished all 4000 iterations within 4
                 // seconds. Stopping the listener in finally unblocks a waiting accept so the
                 // bounded Join can end.
                 check(server.Join(4000)&&failed==null,"4000 real string-host TCP connects and exact echo survive repeated completion without borrowed wait-handle disposal");
             }finally{listener.Stop(); server.Join(1000);}
 }
 // The self-signed certificate names both localhost and 127.0.0.1. Its validity starts a minute in
 // the past so it is already valid when the handshakes run.
 using(RSA key=RSA.Create(2048)){
  CertificateRequest request=new CertificateRequest("CN=localhost",key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1); var san=new SubjectAlternativeNameBuilder();san.AddDnsName("localhost");san.AddIpAddress(IPAddress.Loopback);request.CertificateExtensions.Add(san.Build());
  using(X509Certificate2 certificate=request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1),DateTimeOffset.UtcNow.AddHours(1))){
   // The pin is the lowercase hex SHA-256 of the certificate's DER bytes. The server accepts TLS
   // 1.2 only, requests no client certificate, and echoes one byte XORed with 0x5A for each of 32
   // connections.
   using(TcpListener listener=new TcpListener(IPAddress.Loopback,0)){ listener.Start(); int port=((IPEndPoint)listener.LocalEndpoint).Port; string pin=Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant(); var route=new TlsRoute("localhost",port,"/echo",pin,true,false,null,null,false); Exception failed=null; Thread server=new Thread(()=>{try{for(int i=0;i<32;i++){ using TcpClient raw=listener.AcceptTcpClient(); using SslStream ssl=new SslStream(raw.GetStream(),false); ssl.AuthenticateAsServer(certificate,false,SslProtocols.Tls12,false); int value=ssl.ReadByte(); if(value<0)throw new EndOfStreamException(); ssl.WriteByte((byte)(value^0x5A));}}catch(Exception ex){failed=ex;}}){IsBackground=true}; server.Start();
    // Certificate checks are delegated to TlsChannel.Validate with the pinned route, while the
    // host name is "localhost" even though the socket targets 127.0.0.1.
    try{for(int i=0;i<32;i++){using TcpClient raw=new TcpClient(); LinuxAsync.Connect(raw,"127.0.0.1",port,3000,"QA connect"); SslStream ssl=new SslStream(raw.GetStream(),false,(sender,cert,chain,errors)=>TlsChannel.Validate(route,cert,chain,errors)); try{LinuxAsync.Authenticate(ssl,"localhost",3000,false,"QA TLS");ssl.WriteByte((byte)i);if(ssl.ReadByte()!=(byte)(i^0x5A))throw new IOException("Private TLS echo");}finally{ssl.Dispose();}}
    check(server.Join(4000)&&failed==null,"32 real TLS1.2 handshakes retain exact configured-certificate and hostname validation");}finally{listener.Stop();server.Join(1000);}}
  }
}
// This listener accepts a connection but never speaks TLS, so the client handshake gets no reply.
using(TcpListener silentListener=new TcpListener(IPAddress.Loopback,0)){silentListener.Start();int silentPort=((IPEndPoint)silentListener.LocalEndpoint).Port;
 using(TcpClient raw=new TcpClient()){
  // serverRaw is kept open for the whole block so the handshake waits for data rather than failing
  // on a closed connection.
  var serverTask=silentListener.AcceptTcpClientAsync();LinuxAsync.Connect(raw,"127.0.0.1",silentPort,1000,"QA connect");using var serverRaw=serverTask.GetAwaiter().GetResult();
  using var ssl=new SslStream(raw.GetStream(),false);var timer=System.Diagnostics.Stopwatch.StartNew();bool expired=false;
  // The handshake is given 100 ms; only a TimeoutException counts as expiry, and any other
  // exception propagates.
  try{LinuxAsync.Authenticate(ssl,"localhost",100,false,"QA TLS deadline");}catch(TimeoutException){expired=true;}
  // The 2000 ms bound checks that the deadline cut the wait short rather than some longer socket
  // timeout.
  check(expired&&timer.ElapsedMilliseconds<2000,"A peer withholding its TLS handshake is cancelled at the bounded deadline");
}silentListener.Stop();}
 }

 /// <summary>
 /// Sets up a loopback TLS directory with a pinned self-signed certificate and runs
 /// DirectTraversal.AcceptHost against it. The fixture reads the upgrade request, reads the framed
 /// invitation, connects to the address it carries and trades one byte each way.
 /// </summary>
 static void DirectInvitation(Action<bool,string> check){
  using var key=RSA.Create(2048);var request=new CertificateRequest("CN=localhost",key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);var san=new SubjectAlternativeNameBuilder();san.AddDnsName("localhost");request.CertificateExtensions.Add(san.Build());using var certificate=request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1),DateTimeOffset.UtcNow.AddHours(1));
  using TcpListener directory=new TcpListener(IPAddress.Loopback,0);using DeviceIdentity identity=DeviceIdentity.CreateForTest("1234567");using var deadline=new CancellationTokenSource(10000);directory.Start();int directoryPort=((IPEndPoint)directory.LocalEndpoint).Port;string pin=Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant();
  // The registration, directory, relay and traversal routes all point at the same fixture port.
  // The relay key "fixture" matches the name passed to AcceptHost.
  var directoryRoute=new TlsRoute("localhost",directoryPort,"/directory",pin,true,false,null,null,false);var routes=new RouteTable(directoryRoute,directoryRoute,new System.Collections.Generic.Dictionary<string,TlsRoute>{{"fixture",directoryRoute}},new TraversalRoute("127.0.0.1",directoryPort,true));
  Task server=Task.Run(async()=>{
   // Read and write timeouts are set only after the handshake and bound each later fixture read
   // and write to 5 seconds.
   using var socket=await directory.AcceptTcpClientAsync(deadline.Token);using var tls=new SslStream(socket.GetStream(),false);await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions{ServerCertificate=certificate,EnabledSslProtocols=SslProtocols.Tls12},deadline.Token);tls.ReadTimeout=tls.WriteTimeout=5000;
   // Header bytes are read one at a time until the blank line ends them, with a limit of 8192
   // characters, and the request line must be exactly GET /directory over HTTP/1.1.
   var request=new System.Text.StringBuilder();while(!request.ToString().EndsWith("\r\n\r\n",StringComparison.Ordinal)){int b=tls.ReadByte();if(b<0||request.Length>=8192)throw new IOException("Fixture upgrade request");request.Append((char)b);}if(!request.ToString().StartsWith("GET /directory HTTP/1.1\r\n",StringComparison.Ordinal))throw new IOException("Fixture directory path");
   byte[]response=System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nConnection: Upgrade\r\nUpgrade: soldelin-v1\r\n\r\n");tls.Write(response);tls.Flush();
   // Frames may be up to 16777216 bytes. In child 13, field 4 must equal the identity id and field
   // 3 the relay name "fixture".
   var message=new Wire.Reader(Wire.ReadFrame(tls,16777216)).Child(13);if(message.Text(4)!=identity.Id||message.Text(3)!="fixture")throw new IOException("Fixture direct invitation identity");
   // Field 2 carries the rendezvous address the host listens on, and the fixture connects to it
   // over IPv4.
   var direct=RendezvousAddress.Decode(message.Bytes(2),true);
   using TcpClient peer=new TcpClient(AddressFamily.InterNetwork);await peer.ConnectAsync(direct.Address,direct.Port,deadline.Token);peer.ReceiveTimeout=peer.SendTimeout=5000;var stream=peer.GetStream();
   // The host must send a single framed byte 0x5A, and the fixture answers with 0xA5.
   byte[]payload=Wire.ReadFrame(stream,16777216);if(payload.Length!=1||payload[0]!=0x5A)throw new IOException("Fixture direct payload");
   Wire.WriteFrame(stream,new byte[]{0xA5});
  });
  try{
   // The directory's own endpoint is encoded and passed as the advertised address.
   byte[]advertised=RendezvousAddress.Encode(new IPEndPoint(IPAddress.Loopback,directoryPort));using(TlsChannel channel=DirectTraversal.AcceptHost(identity,routes,advertised,true,"fixture",null)){
    channel.Send(new byte[]{0x5A});byte[]reply=channel.Receive(16777216);if(reply.Length!=1||reply[0]!=0xA5)throw new IOException("Fixture direct reply");
   }
   // The server task is awaited first so its exceptions surface, and check(true) is reached only
   // when both sides succeeded. The finally cancels the deadline and stops the listener, and
   // ignores a server failure only once cancellation has been requested.
   server.GetAwaiter().GetResult();check(true,"Real TLS directory invitation opens an IPv4 listener and completes a bidirectional direct channel");
  }finally{deadline.Cancel();directory.Stop();try{server.GetAwaiter().GetResult();}catch when(deadline.IsCancellationRequested){}}
 }
}
