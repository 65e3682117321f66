/*
 * Keeps one profile's signed client publication, made of banner slots and a news entry. Load
 * fetches an envelope from the configured HTTPS endpoint. Accept verifies it against a 32-byte
 * public key, checks it against a sealed rollback watermark, and persists it. Cached re-reads the
 * last persisted envelope through the same checks without rewriting anything. The watermark stores
 * the highest accepted revision with the lowercase hex SHA-256 of that envelope's exact UTF-8
 * bytes. ContentJson is the bounded JSON helper that ContentTests uses to build and parse
 * envelopes.
 */
#nullable enable
 using System.Buffers.Binary; using System.IO.Compression; using System.Net.Security; using System.Net.Sockets; using System.Security.Cryptography; using System.Text; using System.Text.Json; using SoldeLin.Client; using SoldeLin.Compatibility;
namespace SoldeLin.Linux;
/// <summary>
/// The cache and mark paths live inside the profile folder. Temporary files are also created there
/// so that File.Move replaces the cache within the same directory.
/// </summary>
sealed class ContentFeed{readonly string directory;readonly string cache;readonly string mark;readonly byte[] key;readonly Uri? endpoint;readonly string? pin;readonly bool laboratory;
internal ContentFeed(string profile,ConnectionConfig config):this(profile,config.ContentKey,config.ContentEndpoint,config.ContentPin,config.Routes.Registration.Laboratory){}
/// <summary>
/// The key is cloned, so later changes to the caller's array do not affect verification. A
/// configured endpoint is validated here, so a bad configuration fails at construction. Load checks
/// it again before every fetch.
/// </summary>
internal ContentFeed(string profile,byte[] key,Uri? endpoint=null,string? pin=null,bool laboratory=false){if(key is null||key.Length!=32)throw new InvalidDataException("Content key");this.key=(byte[])key.Clone();this.endpoint=endpoint;this.pin=pin;this.laboratory=laboratory;directory=profile;cache=Path.Combine(profile,"content-signed.json");mark=Path.Combine(profile,"content-watermark.sealed");if(endpoint is not null)ValidateEndpoint(endpoint,pin,laboratory);}
internal static void ValidateEndpoint(Uri uri,string? pin,bool laboratory){
 if(uri is null||!uri.IsAbsoluteUri||uri.Scheme!="https"||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0)throw new InvalidDataException("Content endpoint");
 // In laboratory mode only loopback hosts are accepted, and the pin must be 64 characters.
 // Convert.FromHexString throws FormatException if any of those characters is not hex.
 if(laboratory){if(!uri.IsLoopback||pin is null||pin.Length!=64)throw new InvalidDataException("Private content TLS pin");Convert.FromHexString(pin);return;}
 if(uri.Host!="content-origin.example"||uri.Port!=443||pin is not null)throw new InvalidDataException("Content origin");}
(long Revision,string Hash)Watermark(){var data=SealedFile.Read(mark);if(data is null)return(0,"");try{using var d=JsonDocument.Parse(data);long r=d.RootElement.GetProperty("revision").GetInt64();var h=d.RootElement.GetProperty("hash").GetString()??"";if(r<1||h.Length!=64)throw new InvalidDataException("Content watermark");Convert.FromHexString(h);return(r,h);}finally{Crypto.Clear(data);}}
/// <summary>
/// A missing cache or one larger than 400000 bytes yields null instead of an error. The strict
/// UTF-8 decoder throws on malformed bytes. Passing persist=false selects VerifyCached and skips
/// all writes.
/// </summary>
internal ClientContent? Cached(){Profile.RejectLink(cache);if(!File.Exists(cache)||new FileInfo(cache).Length>400_000)return null;return Accept(new UTF8Encoding(false,true).GetString(File.ReadAllBytes(cache)),false);}
/// <summary>
/// A missing watermark reads as (0,""). Worked example with watermark (10,h): revision 9 throws,
/// revision 10 with different bytes throws, and revision 10 with byte-identical text passes, which
/// is how Cached reloads its own file. Revision 11 is accepted. The hash covers the UTF-8 bytes of
/// the envelope text, not the verified payload.
/// </summary>
internal ClientContent Accept(string envelope,bool persist=true){var content=persist?ClientContent.Verify(envelope,key):ClientContent.VerifyCached(envelope,key);try{var previous=Watermark();var bytes=new UTF8Encoding(false,true).GetBytes(envelope);if(bytes.Length>400_000)throw new InvalidDataException("Content cache size");var hash=Convert.ToHexString(Crypto.Sha256(bytes)).ToLowerInvariant();if(content.Revision<previous.Revision||(content.Revision==previous.Revision&&hash!=previous.Hash))throw new InvalidDataException("Content rollback");
// The watermark is written before the cache file. The cache is written to a fresh GUID-named temp
// file with CreateNew and owner read/write mode, flushed to disk, and then moved over the cache.
// If the move is never reached, the finally block deletes the leftover temp file.
if(persist){SealedFile.Write(mark,JsonSerializer.SerializeToUtf8Bytes(new{revision=content.Revision,hash}));Profile.RejectLink(cache);string temporary=Path.Combine(directory,"content-"+Guid.NewGuid().ToString("N")+".tmp");try{using(var output=new FileStream(temporary,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None,UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite})){output.Write(bytes);output.Flush(true);}File.Move(temporary,cache,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
// Expiry is checked only after persisting. An expired but newer publication therefore still
// advances the watermark and replaces the cache, but it is disposed and not returned.
if(content.Expires<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()){content.Dispose();return null;}
// On any failure the verified content is disposed before rethrowing, so callers never receive a
// half-checked object.
return content;}catch{content.Dispose();throw;}}
/// <summary>
/// With no endpoint configured there is nothing to fetch, and null is returned.
/// </summary>
internal ClientContent? Load(CancellationToken cancellation){if(endpoint is null)return null;ValidateEndpoint(endpoint,pin,laboratory);byte[] body;
// When DirectServices.Eligible accepts the endpoint, the body comes from DirectHttpDownloads.Get.
// Otherwise the method speaks HTTP/1.1 itself over a TLS connection built from the endpoint and
// pin.
if(DirectServices.Eligible(endpoint))body=DirectHttpDownloads.Get(endpoint,400000,cancellation,null,8000);
else{var route=new TlsRoute(endpoint.Host,endpoint.Port,endpoint.AbsolutePath,pin,laboratory,false,null,null,true);using var connection=SecureHttpConnection.Open(route,4_000,cancellation);using var cancellationRegistration=cancellation.Register(connection.Dispose);using var deadline=new Timer(_=>connection.Dispose(),null,8000,Timeout.Infinite);SslStream tls=connection.Stream;tls.ReadTimeout=tls.WriteTimeout=4_000;
// Connection: close and identity encoding let the body be read as exactly Content-Length raw
// bytes. The Host header carries the port only when it differs from 443.
var request=Encoding.ASCII.GetBytes($"GET {route.Path} HTTP/1.1\r\nHost: {route.Host}{(route.Port==443?"":":"+route.Port)}\r\nAccept-Encoding: identity\r\nConnection: close\r\n\r\n");tls.Write(request);tls.Flush();
// Only a 200 status on HTTP/1.1 or 1.0 is accepted. The status line's length counts toward the
// 16384-byte header budget.
string status=Line(tls,4096);if(!status.StartsWith("HTTP/1.1 200 ",StringComparison.Ordinal)&&!status.StartsWith("HTTP/1.0 200 ",StringComparison.Ordinal))throw new IOException("Content response");int headerBytes=status.Length;int length=-1;bool found=false;
// Headers end at the first empty line. Content-Length must appear exactly once and lie between 1
// and 400000, so a duplicate or zero length throws.
while(true){var line=Line(tls,8192);headerBytes+=line.Length;if(headerBytes>16384)throw new InvalidDataException("Content headers");if(line.Length==0)break;int colon=line.IndexOf(':');if(colon<1)throw new InvalidDataException("Content header");var name=line[..colon];var value=line[(colon+1)..].Trim();if(name.Equals("Content-Length",StringComparison.OrdinalIgnoreCase)){if(found||!int.TryParse(value,out length)||length<1||length>400000)throw new InvalidDataException("Content length");found=true;}
// Any Transfer-Encoding, or a Content-Encoding other than identity, is rejected, because the
// reader below understands only a plain fixed-length body.
if(name.Equals("Transfer-Encoding",StringComparison.OrdinalIgnoreCase)||(name.Equals("Content-Encoding",StringComparison.OrdinalIgnoreCase)&&value!="identity"))throw new InvalidDataException("Content framing");}
if(!found)throw new InvalidDataException("Content length required");
// Reads loop until exactly length bytes arrive. A zero-byte read before that throws
// EndOfStreamException. Disposal by the cancellation registration or the 8000 ms timer aborts a
// blocked read.
body=new byte[length];int offset=0;while(offset<length){cancellation.ThrowIfCancellationRequested();int read=tls.Read(body,offset,length-offset);if(read<1)throw new EndOfStreamException();offset+=read;}}
// Downloaded envelopes always go through Accept with persistence enabled.
return Accept(new UTF8Encoding(false,true).GetString(body),true);}
/// <summary>
/// The method reads one byte at a time, so no body bytes are consumed while headers are parsed.
/// Each line must end in CRLF and contain no NUL or non-ASCII byte. A returned line holds at most
/// maximum-1 characters.
/// </summary>
static string Line(Stream input,int maximum){using var line=new MemoryStream();while(line.Length<=maximum){int value=input.ReadByte();if(value<0)throw new EndOfStreamException();if(value=='\n'){var data=line.ToArray();if(data.Length<1||data[^1]!='\r')throw new InvalidDataException("Content header newline");return Encoding.ASCII.GetString(data,0,data.Length-1);}if(value>127||value==0)throw new InvalidDataException("Content header characters");line.WriteByte((byte)value);}throw new InvalidDataException("Content header limit");}}
/// <summary>
/// Serialize encodes through AccountJson and decodes the result with a strict UTF-8 decoder.
/// </summary>
sealed class ContentJson{public int MaxJsonLength{get;set;}=400_000;public int RecursionLimit{get;set;}=12;public string Serialize(object value)=>new UTF8Encoding(false,true).GetString(AccountJson.Encode(value));
/// <summary>
/// Only Dictionary&lt;string,object&gt; is supported. Length is checked both in characters and in
/// UTF-8 bytes, since multibyte text can pass the first check and fail the second. The JsonDocument
/// parse exists only to enforce MaxDepth, from 1 to 24, before AccountJson.Decode runs.
/// </summary>
public T Deserialize<T>(string value){if(typeof(T)!=typeof(Dictionary<string,object>)||value is null||value.Length>MaxJsonLength||RecursionLimit is<1 or>24)throw new InvalidDataException("Content JSON bounds");var data=new UTF8Encoding(false,true).GetBytes(value);if(data.Length>MaxJsonLength)throw new InvalidDataException("Content JSON bytes");using(JsonDocument.Parse(data,new JsonDocumentOptions{MaxDepth=RecursionLimit}))return(T)(object)AccountJson.Decode(data);}}
static class ContentTests{
internal static void Run(string root,Action<bool,string> check){
// Returns true only for the listed exception types. Any other exception escapes and fails the run.
static bool Reject(Action action){try{action();return false;}catch(Exception e)when(e is IOException or InvalidDataException or CryptographicException or ArgumentException or FormatException){return true;}}
// The private seed is generated per test run; only its public key is given to the feed.
var seed=Crypto.Random(32);var publicKey=Crypto.PublicSigningKey(seed);long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();var json=new ContentJson();string make(long revision,long expires,string text="Announcement",string action="account",string image=""){var slots=new Dictionary<string,object>{["right"]=new{title="Personal ID",text,action,image}};byte[] canonical=Encoding.UTF8.GetBytes(json.Serialize(new{purpose="soldelin-client-content-v1",revision,expires,slots,news=new{title="News",text,date="2026-11-28"}}));return json.Serialize(new{signed=Convert.ToBase64String(Crypto.Sign(canonical,seed))});}
// All test files live in a dedicated subfolder of the given root.
string directory=Path.Combine(root,"signed-content");
try{using var profile=new Profile(directory,false);
// A new profile has neither cache nor watermark, so Cached returns null.
var feed=new ContentFeed(directory,publicKey);check(feed.Cached()is null,"Fresh content profile displays no invented banner or announcement");
string first=make(10,now+3600);using(var content=feed.Accept(first,true))check(content.Revision==10&&content.NewsText=="Announcement"&&content.Slots["right"].Account,"Windows-compatible signed content is verified before display");
// A second feed on the same folder must reload revision 10 through Cached and the existing
// watermark.
using(var restart=new ContentFeed(directory,publicKey).Cached())check(restart.Revision==10,"Signed content cache and watermark survive a new frontend");
// This checks the owner-only create mode set when the temp file is created.
check((File.GetUnixFileMode(Path.Combine(directory,"content-signed.json"))&(UnixFileMode.GroupRead|UnixFileMode.OtherRead))==0,"Public signed material is cached with owner-only permissions");
check(Reject(()=>feed.Accept(make(9,now+3600),true)),"Older signed revision cannot restore removed content");
check(Reject(()=>feed.Accept(make(10,now+3600,"Different payload"),true)),"A conflicting payload at the same signed revision is rejected");
check(Reject(()=>feed.Accept(make(11,now+3600,"Announcement","execute"),true)),"Signed content cannot introduce executable actions");
check(Reject(()=>feed.Accept(make(11,now+3600,"Announcement","account",Convert.ToBase64String(new byte[16])),true)),"Unbounded or non-JPEG banner data is rejected before image decoding");
// Flipping the lowest bit of the first signed byte must make verification fail. Because the check
// fails before anything is persisted, the cache stays at revision 10.
var updated=json.Deserialize<Dictionary<string,object>>(make(11,now+3600));var bad=Convert.FromBase64String((string)updated["signed"]);bad[0]^=1;check(Reject(()=>feed.Accept(json.Serialize(new{signed=Convert.ToBase64String(bad)}),true)),"Changed advertising signature is rejected without changing the cached publication");using(var stillSigned=feed.Cached())check(stillSigned.Revision==10,"Rejected content leaves the authenticated cache intact");
// Revision 20 is written with an expiry in the past directly to the cache and watermark. A fresh
// feed must hide it, still refuse revision 19 through the watermark, and accept revision 21.
var expired=make(20,now-1);File.WriteAllText(Path.Combine(directory,"content-signed.json"),expired);string expiredHash=Convert.ToHexString(Crypto.Sha256(Encoding.UTF8.GetBytes(expired))).ToLowerInvariant();SealedFile.Write(Path.Combine(directory,"content-watermark.sealed"),Encoding.UTF8.GetBytes(json.Serialize(new{revision=20L,hash=expiredHash})));var restarted=new ContentFeed(directory,publicKey);check(restarted.Cached()is null&&Reject(()=>restarted.Accept(make(19,now+3600),true)),"Expired publication stays hidden while its anti-rollback watermark remains enforced");using(var replacement=restarted.Accept(make(21,now+3600),true))check(replacement.Revision==21,"A newer authenticated publication supersedes an expired cache");
string[] badEndpoints={"http://content-origin.example/feed","https://content-origin.example.evil.test/feed","https://user@content-origin.example/feed","https://content-origin.example/feed?code=x","https://127.0.0.1/feed"};
// Each malformed or foreign URI must fail validation in non-laboratory mode.
foreach(string endpoint in badEndpoints)check(Reject(()=>ContentFeed.ValidateEndpoint(new Uri(endpoint),null,false)),"Untrusted content endpoint rejected: "+endpoint);}
finally{Crypto.Clear(seed);ProtectedData.Configure(root);}}}
