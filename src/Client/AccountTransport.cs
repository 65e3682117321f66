/*
 * Sends each JSON POST to the account API on its own TLS connection and parses a strictly bounded
 * HTTP/1.1 reply into a dictionary. Post checks the action and token and encodes the body. It then
 * opens a socket, possibly through a proxy, and authenticates TLS with route-specific certificate
 * checks. It reads the headers byte by byte, then exactly Content-Length body bytes, which
 * AccountJson decodes. Non-200 replies become AccountException with the status and the parsed
 * body.
 */
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using SoldeLin.Compatibility;
namespace SoldeLin.Client;

/// <summary>
/// Reply is never null; a missing body becomes an empty dictionary, so callers can read fields from
/// it directly.
/// </summary>
public sealed class AccountException:Exception {public readonly int Status;public readonly Dictionary<string,object> Reply; public AccountException(int status,string message,Dictionary<string,object> reply=null):base(message){Status=status;Reply=reply ?? new Dictionary<string,object>();}}

/// <summary>Строгий клиентский транспорт аккаунтов; каждый запрос закрывает соединение.</summary>
public sealed class AccountTransport {
 readonly SoldeLin.Compatibility.TlsRoute route;
 /// <summary>
 /// Only a route whose path is exactly "/account/v1/" is accepted, because Post appends the action
 /// name directly to it.
 /// </summary>
 public AccountTransport(SoldeLin.Compatibility.TlsRoute route){ if(route==null||route.Path!="/account/v1/")throw new ArgumentException("Account route"); this.route=route; }
 public string Authority{get{return route.Host+":"+route.Port+":"+route.Pin;}}
 public Dictionary<string,object> Post(string action,object value,string token=null){
  // The action must be 1–40 lowercase letters or hyphens, and the token, if given, exactly 43
  // URL-safe base64 characters. This keeps CR and LF out of the request line and headers.
  if(!Regex.IsMatch(action,"^[a-z-]{1,40}$")||(token!=null&&!Regex.IsMatch(token,"^[A-Za-z0-9_-]{43}$")))throw new ArgumentException("Account request");
  byte[] body=AccountJson.Encode(value);
  if(body.Length>65536)throw new InvalidDataException("Account request size");
  try{
   // When DirectServices is enabled, device-time and device-plan requests to this fixed host go
   // through DirectHttpDownloads instead. They must also carry no token, have no pin and not be
   // laboratory routes.
   if(DirectServices.Enabled&&route.Host=="soldelin.example"&&!route.Laboratory&&route.Pin==null&&token==null&&(action=="device-time"||action=="device-plan")){return DirectHttpDownloads.PostDeviceSync(action,body);}
   // The timer closes the socket 20 seconds after connecting regardless of progress, ending any
   // blocked read or write. ProxyConnection.Open fills selectedProxy, which the certificate and
   // revocation checks both use.
   using(TcpClient socket=new TcpClient()){using(new Timer(delegate(object ignored){socket.Close();},null,20000,Timeout.Infinite)){Uri selectedProxy=null;socket.NoDelay=true;socket.SendTimeout=socket.ReceiveTimeout=15000;using(SslStream tls=new SslStream(ProxyConnection.Open(socket,route,5000,out selectedProxy),false,delegate(object sender,System.Security.Cryptography.X509Certificates.X509Certificate cert,System.Security.Cryptography.X509Certificates.X509Chain chain,SslPolicyErrors errors){return SchoolNetworkTrust.Validate(route,cert,chain,errors,selectedProxy);})){LinuxAsync.Authenticate(tls,route.Host,8000,SchoolNetworkTrust.CheckRevocation(route,selectedProxy),"Account TLS deadline");
   // The session must be encrypted and signed, with at least 128-bit cipher strength.
   if(!tls.IsEncrypted || !tls.IsSigned || tls.CipherStrength<128)throw new AuthenticationException("Protected account transport required");
   tls.ReadTimeout=tls.WriteTimeout=15000;
   string auth=token==null?"":"Authorization: Bearer "+token+"\r\n";
   byte[] head=Encoding.ASCII.GetBytes("POST "+route.Path+action+" HTTP/1.1\r\nHost: "+route.Host+":"+route.Port+"\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\n"+auth+"\r\n");
   // The request body is zeroed right after sending and again in the outer finally, covering early
   // failures.
   tls.Write(head,0,head.Length);try{tls.Write(body,0,body.Length);}finally{Array.Clear(body,0,body.Length);}tls.Flush();
   // Header bytes must be nonzero 7-bit ASCII, at most 8192 in total. Reading stops at the first
   // CRLF CRLF, so no body bytes are consumed here.
   var header=new List<byte>();for(;;){int b=tls.ReadByte();if(b<0||b>127||b==0||header.Count>=8192)throw new InvalidDataException("Account HTTP header");header.Add((byte)b);int n=header.Count;if(n>=4&&header[n-4]==13&&header[n-3]==10&&header[n-2]==13&&header[n-1]==10)break;}
   string[] lines=Encoding.ASCII.GetString(header.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.None);
   // "HTTP/1.1 200 OK" splits into three parts. A status line without a reason phrase, such as
   // "HTTP/1.1 204", has only two parts and is rejected.
   string[] status=lines[0].Split(' ');if(status.Length<3||status[0]!="HTTP/1.1"||!int.TryParse(status[1],out int code))throw new InvalidDataException("Account HTTP status");
   // A line without a colon, or with the colon first, is rejected. A repeated field name is
   // rejected unless it is Cache-Control or X-Content-Type-Options with the same value, compared
   // ignoring case.
   var fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);for(int i=1;i<lines.Length&&lines[i].Length>0;i++){int colon=lines[i].IndexOf(':');if(colon<1)throw new InvalidDataException("Account HTTP field");string k=lines[i].Substring(0,colon),v=lines[i].Substring(colon+1).Trim();if(fields.ContainsKey(k)){if((!k.Equals("Cache-Control",StringComparison.OrdinalIgnoreCase)&&!k.Equals("X-Content-Type-Options",StringComparison.OrdinalIgnoreCase))||!string.Equals(fields[k],v,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Duplicate account HTTP field");}else fields.Add(k,v);}
   string length;int contentLength;string type;
   // Transfer-encoded replies are refused. The body must declare a length from 2 bytes ("{}") to
   // 2097152, and its media type before any ';' must be exactly application/json, compared
   // case-sensitively.
   if(fields.ContainsKey("Transfer-Encoding")||!fields.TryGetValue("Content-Length",out length)||!int.TryParse(length,out contentLength)||contentLength<2||contentLength>2097152||!fields.TryGetValue("Content-Type",out type)||type.Split(';')[0]!="application/json")throw new InvalidDataException("Account response bounds");
   // A single Read may return fewer bytes than asked, so it loops until the declared length
   // arrives; early end of stream throws.
   byte[] payload=new byte[contentLength];var offsetValue=0;while(offsetValue<contentLength){int count=tls.Read(payload,offsetValue,contentLength-offsetValue);if(count==0)throw new EndOfStreamException("Account response ended");offsetValue+=count;}
   var reply=AccountJson.Decode(payload);
   // An "error" text longer than 600 characters is replaced by the generic message, so the
   // exception message stays bounded.
   if(code!=200){string finalMessage=AccountJson.Text(reply,"error","Не удалось выполнить действие. Повторите позже.");if(finalMessage.Length>600)finalMessage="Не удалось выполнить действие. Повторите позже.";throw new AccountException(code,finalMessage,reply);}return reply;
  }}}}finally{Array.Clear(body,0,body.Length);}
 }
}
