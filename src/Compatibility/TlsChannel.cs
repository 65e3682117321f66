/*
 * Wraps a TCP socket as a framed message channel, either dialed or accepted as plain TCP, or
 * opened through Open as a proxied TLS stream upgraded by an HTTP Upgrade exchange or a WebSocket.
 * Open tries the direct route with a shortened timeout. It retries once with mirrored revocation
 * lists when revocation data could not be reached. It also remembers failed endpoints for 30
 * seconds so later calls go straight to the fallback route. Once ready, Encrypt may install a
 * Records object once, after which Send and Receive seal and open each frame; any send or receive
 * failure disposes the channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SoldeLin.Compatibility
{
 public sealed class TlsChannel : IDisposable
 {
  readonly TcpClient socket;
  Stream stream;
  Records records;
  /// <summary>
  /// Separate locks let one sender and one receiver run at the same time; stateGate guards records
  /// and is held only briefly inside either.
  /// </summary>
  readonly object sendGate=new object();
  readonly object receiveGate=new object();
   readonly object stateGate=new object();
   /// <summary>
   /// Set by the certificate callback on rejection; Open then refuses to fall back, so a rejected
   /// certificate is never retried on another route.
   /// </summary>
   bool certificateRejected;
   /// <summary>
   /// Set when a rejection or TLS timeout may come from unreachable revocation data on a
   /// mirror-eligible route; Open reads it to decide the mirrored retry.
   /// </summary>
   bool revocationRetry;
   /// <summary>
   /// 0 while open, 1 after Dispose; changed only through Interlocked so Dispose runs its body
   /// once.
   /// </summary>
   int closed;
   bool ready;
   readonly static object fallbackGate=new object();
   /// <summary>
   /// Maps an endpoint key to the UTC time until which its direct route is skipped; shared by all
   /// channels under fallbackGate.
   /// </summary>
   readonly static Dictionary<string,DateTime> unavailable=new Dictionary<string,DateTime>();

  TlsChannel(){socket=new TcpClient();}
  TlsChannel(TcpClient value){socket=value;}
  internal IPEndPoint LocalEndpoint=>LinuxAsync.LocalEndpoint(socket);
  internal string RemoteAddress=>((IPEndPoint)socket.Client.RemoteEndPoint).Address.ToString();

  internal static TlsChannel OpenTcp(string host,int port,int timeout,Action<TlsChannel> opening=null,IPEndPoint local=null)
  {
   TlsChannel channel=new TlsChannel();
   try
   {
    if(opening!=null) opening(channel);
    // The opening callback may dispose the channel early, so cancellation is checked before any
    // socket work.
    if(channel.IsClosed) throw new OperationCanceledException();
    channel.socket.ExclusiveAddressUse=false;
    channel.socket.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);
    // Address reuse plus an explicit bind lets a caller pin the local endpoint; without one the
    // system picks any address and port.
    channel.socket.Client.Bind(local??new IPEndPoint(IPAddress.Any,0));
    channel.socket.NoDelay=true;
    channel.socket.ReceiveTimeout=channel.socket.SendTimeout=timeout;
    LinuxAsync.Connect(channel.socket,host,port,timeout,"Direct connect deadline");
    channel.stream=channel.socket.GetStream();
    channel.stream.ReadTimeout=channel.stream.WriteTimeout=timeout;
    channel.ready=true;
    return channel;
   }
   catch
   {
    channel.Dispose();
    throw;
   }
  }

  internal static TlsChannel AcceptTcp(TcpClient socket,Action<TlsChannel> opening=null)
  {
   TlsChannel channel=new TlsChannel(socket);
   try
   {
    if(opening!=null) opening(channel);
    if(channel.IsClosed) throw new OperationCanceledException();
    socket.NoDelay=true;
    channel.stream=socket.GetStream();
    // Accepted channels use a fixed 4000 ms read and write timeout instead of a caller-supplied
    // one.
    channel.stream.ReadTimeout=channel.stream.WriteTimeout=4000;
    channel.ready=true;
    return channel;
   }
   catch
   {
    channel.Dispose();
    throw;
   }
  }
  public bool IsClosed{get{return Volatile.Read(ref closed)!=0;}}
  public bool IsEncrypted{get{lock(stateGate) return ready && records!=null && !IsClosed;}}
  static string EndpointKey(TlsRoute route)
  {
   // The pin is part of the key, so the same host and path with another pin keeps its own skip
   // entry.
   return route.NetworkHost+"|"+route.Host+":"+route.Port+route.Path+"|"+route.Pin;
  }

  public static TlsChannel Open(TlsRoute route,int timeout=8000,Action<TlsChannel> opening=null)
  {
   // Timeouts outside 100 to 30000 ms are rejected before any network work.
   if(route==null || timeout<100 || timeout>30000) throw new ArgumentException("Transport settings");
   route=WindowsProxy.PreferHttps(route);
   string key=EndpointKey(route);
   bool skipDirect=false;
   if(route.Fallback!=null) lock(fallbackGate)
    skipDirect=unavailable.TryGetValue(key,out DateTime until) && until>DateTime.UtcNow;
   // A direct failure in the last 30 seconds sends this call straight to the fallback, recursively
   // through the same rules.
   if(skipDirect) return Open(route.Fallback,timeout,opening);
   TlsChannel channel=new TlsChannel();
   // With a fallback the direct try gets at most 2500 ms: for timeout 8000 it waits 2500 ms, and
   // the fallback then gets the full 8000.
   int directTimeout=route.Fallback==null ? timeout : Math.Min(timeout,2500);
   try
   {
    if(opening!=null) opening(channel);
    try{channel.Connect(route,directTimeout,null);}
    catch(Exception exception)
    {
     // Rethrows unless revocationRetry was set and the failure is a timeout or an authentication
     // error.
     if(!channel.revocationRetry || !(exception is TimeoutException) &&
      !(exception is AuthenticationException)) throw;
     channel.Dispose();
     // No mirrored lists means no retry, so the original failure is rethrown.
     IReadOnlyList<byte[]> mirrored=PublicRevocationMirror.GetLists(timeout);
     if(mirrored==null) throw;
     channel=new TlsChannel();
     if(opening!=null) opening(channel);
     channel.Connect(route,directTimeout,mirrored);
    }
    // Success clears any skip entry for this endpoint.
    lock(fallbackGate) unavailable.Remove(key);
    return channel;
   }
   catch(Exception exception)
   {
    bool immediate=!(exception is InvalidDataException) && !(exception is AuthenticationException);
    // Fallback happens only for socket, timeout or I/O failures, never for data or authentication
    // errors or a rejected certificate.
    bool canFallback=route.Fallback!=null && !channel.certificateRejected && immediate &&
     (exception is SocketException || exception is TimeoutException || exception is IOException);
    channel.Dispose();
    if(!canFallback) throw;
    lock(fallbackGate)
    {
     // The map is capped by clearing all of it once it holds 32 entries.
     if(unavailable.Count>=32) unavailable.Clear();
     unavailable[key]=DateTime.UtcNow.AddSeconds(30);
    }
    return Open(route.Fallback,timeout,opening);
   }
  }

  void Connect(TlsRoute route,int timeout,IReadOnlyList<byte[]> mirroredLists=null)
  {
   if(IsClosed) throw new ObjectDisposedException("TlsChannel");
   socket.NoDelay=true;
   socket.ReceiveTimeout=timeout;
   socket.SendTimeout=timeout;
   Uri selectedProxy;
   Stream tcp=ProxyConnection.Open(socket,route,timeout,out selectedProxy);
   bool mirrorEligible=PublicRevocationMirror.IsEligible(route,selectedProxy);
   // The mirrored retry must use the same revocation source; if proxy selection now makes the
   // route ineligible, it fails.
   if(mirroredLists!=null && !mirrorEligible)
    throw new AuthenticationException("Revocation source scope changed");
   SslStream secure=new SslStream(tcp,false,delegate(object sender,X509Certificate cert,
    X509Chain chain,SslPolicyErrors errors)
   {
    // The first attempt uses school-network validation; the retry validates against the mirrored
    // revocation lists.
    bool accepted=mirroredLists==null
     ? SchoolNetworkTrust.Validate(route,cert,chain,errors,selectedProxy)
     : PublicRevocationMirror.Validate(cert,chain,errors,mirroredLists);
    if(!accepted)
    {
     certificateRejected=true;
     revocationRetry=mirroredLists==null && mirrorEligible &&
      PublicRevocationMirror.IsRevocationUnavailable(chain,errors);
    }
    return accepted;
   });
   stream=secure;
   // Online revocation checking applies only to the first attempt; the retry relies on the
   // mirrored lists in the callback.
   bool checkRevocation=mirroredLists==null && SchoolNetworkTrust.CheckRevocation(route,selectedProxy);
   try{LinuxAsync.Authenticate(secure,route.Host,timeout,checkRevocation,"TLS deadline");}
   catch(TimeoutException)
   {
    revocationRetry=mirroredLists==null && mirrorEligible && !certificateRejected;
    throw;
   }
   // The session must be encrypted, signed and use at least a 128-bit cipher.
   if(!secure.IsEncrypted || !secure.IsSigned || secure.CipherStrength<128)
    throw new AuthenticationException("Protected TLS required");
   stream.ReadTimeout=stream.WriteTimeout=timeout;
   // If the upgrade exchange outlasts timeout, the timer disposes the whole channel, making a
   // stuck read fail.
   using(Timer timer=new Timer(delegate(object ignored){Dispose();},null,timeout,System.Threading.Timeout.Infinite))
   {
    if(SchoolNetworkTrust.Eligible(route,selectedProxy) &&
     route.Path.StartsWith("/connect/v1/",StringComparison.Ordinal))
    {
     // Example: path "/connect/v1/a" becomes "/connect/ws/a".
     stream=new WebSocketStream(secure,route.Host,route.Path.Replace("/connect/v1/","/connect/ws/"));
    }
    else
    {
     // IPv6 literals get brackets in the Host header, for example "::1" becomes "[::1]".
     string authority=route.Host.IndexOf(':')<0 ? route.Host : "["+route.Host+"]";
     byte[] http=Encoding.ASCII.GetBytes("GET "+route.Path+" HTTP/1.1\r\nHost: "+authority+
      "\r\nConnection: Upgrade\r\nUpgrade: soldelin-v1\r\n\r\n");
     stream.Write(http,0,http.Length);
     stream.Flush();
     VerifyUpgrade(stream);
    }
   }
   // Catches a timer-driven Dispose that raced with a completed upgrade.
   if(IsClosed) throw new IOException("Transport closed during upgrade");
   ready=true;
  }

  public static bool Validate(TlsRoute route,X509Certificate certificate,X509Chain chain,
   SslPolicyErrors errors)
  {
   // Accepts only if a certificate is present and its name matches. Outside the validity window it
   // is refused. Without a pin, any policy error refuses. With a pin, the lowercase hex SHA-256 of
   // the raw certificate must equal Pin, and every chain status except UntrustedRoot must be
   // clean.
   if(certificate==null || (errors & (SslPolicyErrors.RemoteCertificateNotAvailable |
    SslPolicyErrors.RemoteCertificateNameMismatch))!=0) return false;
   using(X509Certificate2 actual=new X509Certificate2(certificate))
   {
    DateTime now=DateTime.UtcNow;
    if(now<actual.NotBefore.ToUniversalTime() || now>actual.NotAfter.ToUniversalTime()) return false;
    if(route.Pin==null) return errors==SslPolicyErrors.None;
    string pin=BitConverter.ToString(Crypto.Sha256(actual.RawData)).Replace("-","").ToLowerInvariant();
    if(!string.Equals(pin,route.Pin,StringComparison.Ordinal)) return false;
    if(chain==null) return false;
    X509ChainStatusFlags ignored=
     X509ChainStatusFlags.UntrustedRoot;
    foreach(X509ChainStatus status in chain.ChainStatus)
     if((status.Status & ~ignored)!=0) return false;
   }
   return true;
  }

  public static void VerifyUpgrade(Stream input)
  {
   byte[] buffer=new byte[8192];
   int count=0;
   while(true)
   {
    // Reading one byte at a time consumes nothing past the blank line, so the frames that follow
    // stay in the stream.
    int value=input.ReadByte();
    if(value<0) throw new EndOfStreamException("Upgrade response ended");
    // Headers longer than 8192 bytes, NUL bytes and bytes above 127 are refused.
    if(count==buffer.Length) throw new InvalidDataException("Upgrade header limit");
    if(value>127 || value==0) throw new InvalidDataException("Non-ASCII header");
    buffer[count++]=(byte)value;
    if(count>=4 && buffer[count-4]=='\r' && buffer[count-3]=='\n' &&
     buffer[count-2]=='\r' && buffer[count-1]=='\n') break;
   }
   // Drops the final blank line before splitting into the status line and header lines.
   string[] lines=Encoding.ASCII.GetString(buffer,0,count-4).Split(new string[]{"\r\n"},StringSplitOptions.None);
   // Accepts "HTTP/1.1 101" alone or followed by a space and a reason phrase.
   if(lines.Length<2 || (lines[0]!="HTTP/1.1 101" &&
    !lines[0].StartsWith("HTTP/1.1 101 ",StringComparison.Ordinal)))
    throw new InvalidDataException("Upgrade status");
   Dictionary<string,string> headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
   for(int index=1;index<lines.Length;index++)
   {
    int split=lines[index].IndexOf(':');
    // Refuses continuation lines that begin with whitespace, and lines with no name before the
    // colon.
    if(split<=0 || char.IsWhiteSpace(lines[index][0])) throw new InvalidDataException("Malformed header");
    string name=lines[index].Substring(0,split);
    foreach(char symbol in name)
     if(!char.IsLetterOrDigit(symbol) && symbol!='-')
      throw new InvalidDataException("Header name");
    if(headers.ContainsKey(name)) throw new InvalidDataException("Duplicate header");
    headers.Add(name,lines[index].Substring(split+1).Trim());
   }
   string upgrade;
   bool hasUpgrade=false;
   // Connection is a comma list; any token equal to "upgrade", ignoring case, counts.
   if(headers.TryGetValue("Connection",out string connection))
   {
    foreach(string item in connection.Split(','))
     if(string.Equals(item.Trim(),"upgrade",StringComparison.OrdinalIgnoreCase))
      hasUpgrade=true;
   }
   // Body-length headers are refused because the stream continues as raw frames after the header.
   if(!headers.TryGetValue("Upgrade",out upgrade) ||
    !string.Equals(upgrade,"soldelin-v1",StringComparison.OrdinalIgnoreCase) ||
    !hasUpgrade || headers.ContainsKey("Content-Length") || headers.ContainsKey("Transfer-Encoding"))
    throw new InvalidDataException("Unexpected upgrade protocol");
  }
  public void Timeout(int milliseconds)
  {
   if(milliseconds<100 || milliseconds>120000) throw new ArgumentOutOfRangeException(nameof(milliseconds));
   stream.ReadTimeout=stream.WriteTimeout=milliseconds;
  }

  public void Encrypt(Records value)
  {
   lock(stateGate)
   {
    // Records may be installed only once, and only on an open, ready channel.
    if(value==null || records!=null || IsClosed || !ready)
     throw new InvalidOperationException("Encryption state");
    records=value;
   }
  }

  public void Send(byte[] message)
  {
   lock(sendGate)
   {
    try
    {
     if(IsClosed || !ready) throw new IOException("Channel closed");
     Records sealer;
     // Takes a snapshot of records so encryption can be installed without holding stateGate during
     // the write.
     lock(stateGate) sealer=records;
     Wire.WriteFrame(stream,sealer==null ? message : sealer.Encrypt(message));
    }
    catch{Dispose();throw;}
   }
  }

  public byte[] Receive(int maximum=16777216)
  {
   lock(receiveGate)
   {
    try
    {
     // With encryption on, frames of 0 or 1 bytes are skipped as heartbeats, up to 8 per call;
     // before encryption every frame is returned as it is.
     for(int attempt=0;attempt<8;attempt++)
     {
      if(IsClosed || !ready) throw new IOException("Channel closed");
      byte[] bytes=Wire.ReadFrame(stream,maximum);
      Records opener;
      lock(stateGate) opener=records;
      if(opener==null) return bytes;
      if(bytes.Length>1) return opener.Decrypt(bytes);
     }
     throw new InvalidDataException("Too many unauthenticated heartbeat frames");
    }
    catch{Dispose();throw;}
   }
  }

  public Wire.Reader Application(byte[] registrarPublic,int maximum=65536)
  {
   // Returns the first message for which Has(25) is false. Up to four messages with entry 25 are
   // skipped, each only after its Child(25) entry 1 passes Crypto.VerifySigned against
   // registrarPublic with a 32-byte result.
   for(int attempt=0;attempt<4;attempt++)
   {
    Wire.Reader received=new Wire.Reader(Receive(maximum));
    if(!received.Has(25)) return received;
    received.Unique(25,2);
    Wire.Reader authenticated=received.Child(25);
    authenticated.Unique(1,2);
    if(Crypto.VerifySigned(authenticated.Bytes(1),registrarPublic).Length!=32)
     throw new AuthenticationException("Server offer size");
   }
   throw new InvalidDataException("Too many server offers");
  }

  public void Dispose()
  {
   // Only the first call goes on, so Dispose is idempotent and safe to race with the timer.
   if(Interlocked.Exchange(ref closed,1)!=0) return;
   // Closing the socket first makes blocked reads and writes on other threads fail.
   socket.Close();
   lock(stateGate)
   {
    if(records!=null)
    {
     records.Dispose();
     records=null;
    }
   }
   Stream current=stream;
   if(current!=null)
   {
    // Disposing a stream over an already broken connection may throw; those errors are ignored.
    try{current.Dispose();}
    catch(IOException){}
    catch(ObjectDisposedException){}
   }
  }
 }
}
