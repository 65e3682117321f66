/*
 * Provides a fallback revocation check for one public host when the platform cannot reach
 * revocation data. Connections qualify only when they are direct, non-laboratory, unpinned and
 * flagged for the fallback. After a handshake fails solely on unknown or offline revocation
 * status, a caller fetches a bundle of revocation lists from the mirror endpoints, reconnects, and
 * passes the chain and lists to a native validator. Fetches are single-flight and rate-limited
 * through shared static state guarded by one lock, and the last good bundle is reused.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace SoldeLin.Compatibility;
internal static class PublicRevocationMirror
{
internal const string Endpoint="http://soldelin.example/.well-known/soldelin-crl/v1.bundle";
const int MaximumBytes=2097152,MaximumLists=8;const uint Encoding=65537,UseExisting=3,CacheOnly=0x80000004,CheckChainExceptRoot=0x40000000;
/// <summary>
/// cached holds the last successfully parsed bundle, retryAfter is the earliest time another fetch
/// may start, and fetching marks a fetch already in progress; all three are read and written only
/// under gate.
/// </summary>
static readonly object gate=new();static IReadOnlyList<byte[]>? cached;static DateTime retryAfter;static bool fetching;
[DllImport("soldelin-platform",EntryPoint="RuValidateRevocation",CallingConvention=CallingConvention.Cdecl)]static extern int RuValidateRevocation(byte[] chain,int chainLength,byte[] lists,int listsLength);
internal static bool IsEligible(TlsRoute route,Uri? proxy)=>route.PublicRevocationFallback&&!route.Laboratory&&route.Pin is null&&proxy is null&&string.Equals(route.Host,"soldelin.example",StringComparison.OrdinalIgnoreCase);
/// <summary>
/// True only when the sole policy error is a chain error and every chain status consists of nothing
/// but revocation-unknown or offline-revocation flags, with at least one of them set; any other
/// chain problem disqualifies the fallback.
/// </summary>
internal static bool IsRevocationUnavailable(X509Chain? chain,SslPolicyErrors errors)
{
    if(chain is null||errors!=SslPolicyErrors.RemoteCertificateChainErrors){return false;}
    bool revocation=false;
    foreach(X509ChainStatus status in chain.ChainStatus)
    {
        if((status.Status&~(X509ChainStatusFlags.RevocationStatusUnknown|X509ChainStatusFlags.OfflineRevocation))!=0){return false;}
        revocation|=(status.Status&(X509ChainStatusFlags.RevocationStatusUnknown|X509ChainStatusFlags.OfflineRevocation))!=0;
    }
    return revocation;
}
/// <summary>
/// Returns the previous bundle, which may be null, while a backoff window is active or another
/// thread is fetching, instead of blocking.
/// </summary>
internal static IReadOnlyList<byte[]>? GetLists(int timeout)
{
    IReadOnlyList<byte[]>? fetched=null;
    lock(gate)
    {
        if(DateTime.UtcNow<retryAfter||fetching){return cached;}
        fetching=true;
    }
    try
    {
        // Endpoints are tried in order and the first response that parses as a bundle is returned;
        // a failure on one endpoint moves on to the next.
        foreach(Uri endpoint in DirectServices.RevocationEndpoints)
        {try
        {
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(endpoint);
            request.Proxy=null;request.AllowAutoRedirect=false;request.UseDefaultCredentials=false;
            // Each request is capped at 3500 ms even if the caller allows more; the timer aborts
            // the request so a stalled read cannot outlive that deadline.
            request.Timeout=request.ReadWriteTimeout=Math.Min(timeout,3500);
            using Timer cancel=new(_=>request.Abort(),null,request.Timeout,Timeout.Infinite);
            using var response=(HttpWebResponse)request.GetResponse();using var stream=response.GetResponseStream();
            // The body must declare a length between 1 byte and 2 MiB so the buffer can be
            // allocated exactly up front.
            if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength<=0||response.ContentLength>MaximumBytes)
            {throw new InvalidDataException("CRL response bounds");}
            byte[] data=new byte[(int)response.ContentLength];int filled=0;
            while(filled<data.Length)
            {
                int read=stream.Read(data,filled,data.Length-filled);if(read==0){throw new EndOfStreamException("CRL response ended");}
                filled+=read;
            }
            // Bytes beyond the declared length make the whole response invalid.
            if(stream.ReadByte()!=-1){throw new InvalidDataException("CRL trailing data");}
            fetched=ReadBundle(data);if(fetched is not null){return fetched;}
        }
        catch(IOException){}
        catch(WebException){}}
        return null;
    }
    catch(IOException){return null;}
    catch(WebException){return null;}
    finally
    {
        // Runs on every exit, including the early return inside the loop: a success replaces the
        // cache and defers the next fetch by 300 seconds, while a failure keeps the old cache and
        // allows a retry after 30 seconds.
        lock(gate)
        {
            if(fetched is not null){cached=fetched;}
            fetching=false;retryAfter=DateTime.UtcNow.AddSeconds(fetched is null?30:300);
        }
    }
}
/// <summary>
/// Layout is a 4-byte tag, a 32-bit count from 1 to 8, then that many length-prefixed lists, with
/// nothing left over; one 100-byte list gives 4+4+4+100 = 112 bytes.
/// </summary>
static IReadOnlyList<byte[]>? ReadBundle(byte[] data)
{
    using var memory=new MemoryStream(data,false);using var reader=new BinaryReader(memory);
    if(memory.Length<8||reader.ReadUInt32()!=0x314C5243){return null;}
    int count=reader.ReadInt32();if(count<1||count>MaximumLists){return null;}
    var lists=new List<byte[]>(count);
    for(int index=0;index<count;index++)
    {
        if(memory.Length-memory.Position<4){return null;}
        int length=reader.ReadInt32();if(length<=0||length>memory.Length-memory.Position){return null;}
        lists.Add(reader.ReadBytes(length));
    }
    return memory.Position==memory.Length?lists:null;
}
/// <summary>
/// Requires the handshake to have reported no policy errors; the native call then decides
/// revocation on the serialized chain and lists and accepts only when it returns 1.
/// </summary>
internal static bool Validate(X509Certificate certificate,X509Chain? peerChain,SslPolicyErrors errors,IReadOnlyList<byte[]> lists)
{
    if(errors!=SslPolicyErrors.None||certificate is null||peerChain is null||lists is null||
       peerChain.ChainElements.Count<1||peerChain.ChainElements.Count>16||lists.Count<1||lists.Count>MaximumLists){return false;}
    byte[] chain,bundle;
    using(var memory=new MemoryStream())
    {
        using var writer=new BinaryWriter(memory);
        // The chain is written as an element count followed by each certificate's length and raw
        // bytes, leaf first, with at most 16 elements of at most 1 MiB each.
        writer.Write(peerChain.ChainElements.Count);
        foreach(X509ChainElement element in peerChain.ChainElements)
        {
            byte[] raw=element.Certificate.RawData;
            if(raw.Length<1||raw.Length>1048576){return false;}
            writer.Write(raw.Length);writer.Write(raw);
        }
        chain=memory.ToArray();
    }
    using(var memory=new MemoryStream())
    {
        using var writer=new BinaryWriter(memory);
        writer.Write(lists.Count);
        foreach(byte[] list in lists)
        {
            if(list is null||list.Length<1||list.Length>MaximumBytes){return false;}
            writer.Write(list.Length);writer.Write(list);
        }
        bundle=memory.ToArray();
    }
    if(chain.Length>MaximumBytes||bundle.Length>MaximumBytes){return false;}
    using(var candidate=new X509Certificate2(certificate))
    {
        // The certificate presented in the handshake must be byte-identical to chain element 0, so
        // the lists are checked against the same leaf that was negotiated.
        if(!Crypto.Equal(candidate.RawData,peerChain.ChainElements[0].Certificate.RawData)){return false;}
    }
    return RuValidateRevocation(chain,chain.Length,bundle,bundle.Length)==1;
}
}
