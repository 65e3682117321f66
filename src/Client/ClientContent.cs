/*
 * Verifies signed banner and news content for the client and manages a disk-quota cache of
 * per-paste folders. ClientContent.Verify parses a JSON envelope, checks the signed payload with a
 * 32-byte key, and then validates every slot, image and news field into a disposable result.
 * ClipboardCache serialises all quota work through a cross-process lock file. Each Lease owns one
 * GUID-named folder and keeps its lock file open while alive. Sweeps treat a lock file that can be
 * opened exclusively as proof that its folder is abandoned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using SoldeLin.Compatibility;

namespace SoldeLin.Client;
public sealed class ClientContent : IDisposable
{
    /// <summary>
    /// Keys are only "right" or "sidebar", so at most two banners, and each banner is disposed with
    /// this object.
    /// </summary>
    public readonly Dictionary<string, ContentBanner> Slots = new();
    /// <summary>
    /// Unix seconds taken from the signed payload, both always greater than zero after
    /// verification.
    /// </summary>
    public long Revision, Expires;
    /// <summary>
    /// These stay null when the payload has no "news" object.
    /// </summary>
    public string NewsTitle, NewsText, NewsDate;
    public void Dispose()
    {
        foreach (var b in Slots.Values) b.Dispose();
    }
    static Dictionary<string,object?> Map(object? value)
    {
        if (value is not Dictionary<string,object?> d) throw new InvalidDataException("Content object required");
        return d;
    }
    /// <summary>
    /// A missing key yields an empty string, while a present non-string value or a null value
    /// throws. Newline and tab are the only control characters allowed.
    /// </summary>
    static string Text(Dictionary<string,object?> map,string name,int limit)
    {
        var value = map.TryGetValue(name, out var v) ? v as string : "";
        if (value == null || value.Length > limit) throw new InvalidDataException("Content text limit");
        foreach (var c in value) if (char.IsControl(c) && c != '\n' && c != '\t') throw new InvalidDataException("Content control character");
        return value;
    }
    public static ClientContent Verify(string envelope, byte[] key)
    {
        return VerifyEnvelope(envelope, key, false);
    }
    /// <summary>
    /// Accepts an already-expired payload, but the upper bound on how far ahead it may expire still
    /// applies.
    /// </summary>
    internal static ClientContent VerifyCached(string envelope, byte[] key)
    {
        return VerifyEnvelope(envelope, key, true);
    }
    static ClientContent VerifyEnvelope(string envelope, byte[] key, bool allowExpired)
    {
        // The key must be exactly 32 bytes, and the envelope must be at most 400,000 characters
        // before any parsing starts.
        if (envelope == null || envelope.Length > 400_000 || key == null || key.Length != 32) throw new InvalidDataException("Content envelope bounds");
        var options = new Linux.ContentJson { MaxJsonLength = 400_000, RecursionLimit = 12 };
        var root = options.Deserialize<Dictionary<string,object?>>(envelope);
        // The base64 text is decoded and passed with the key and a 300,000 bound. The bytes
        // returned are the only part parsed as content.
        var signed = Crypto.VerifySignedBlob(Convert.FromBase64String(Text(root, "signed", 400_000)), key, 300_000);
        // This strict UTF-8 decoder throws on invalid byte sequences instead of substituting
        // replacement characters.
        var obj = options.Deserialize<Dictionary<string,object?>>(new UTF8Encoding(false, true).GetString(signed));
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var revision = Convert.ToInt64(obj["revision"]);
        var expires = Convert.ToInt64(obj["expires"]);
        // Expiry may be at most 8,640,000 seconds (100 days) ahead. For example, with
        // now=1,000,000 a fresh payload needs expires in (1,000,000, 9,640,000].
        if (Text(obj,"purpose",64)!="soldelin-client-content-v1" || revision <= 0 || expires <= 0 || (!allowExpired && expires <= now) || expires > now + 8_640_000) throw new InvalidDataException("Expired content");
        var result = new ClientContent { Revision = revision, Expires = expires };
        // From here on, any failure disposes the partial result, including bitmaps already decoded
        // for earlier slots.
        try
        {
            var slots = Map(obj["slots"]);
            if (slots.Count > 2) throw new InvalidDataException("Content slot count");
            foreach (var pair in slots)
            {
                if (pair.Key != "right" && pair.Key != "sidebar") throw new InvalidDataException("Unknown content slot");
                var m = Map(pair.Value);
                var action = Text(m,"action",16);
                if (action != "" && action != "account") throw new InvalidDataException("Content action");
                // The sidebar allows 60/120 characters for title/text, and the right slot allows
                // 100/500.
                var banner = new ContentBanner { Title=Text(m,"title", pair.Key=="sidebar" ? 60 : 100), Text=Text(m,"text",pair.Key=="sidebar" ? 120 : 500), Account=action=="account" };
                // The banner is added before its image is decoded, so the catch below also
                // disposes an image attached to it.
                result.Slots.Add(pair.Key, banner);
                var encoded = Text(m,"image",180_000);
                if (encoded.Length>0)
                {
                    var bytes = Convert.FromBase64String(encoded);
                    // The JPEG header is checked cheaply before decoding: 640×360 for the right
                    // slot, 480×180 for the sidebar.
                    CheckJpeg(bytes, pair.Key=="right"?640:480, pair.Key=="right"?360:180);
                    using var stream=new MemoryStream(bytes);
                    var bitmap=new Bitmap(stream);
                    // The decoded size is checked again because the decoder might not agree with
                    // the header scan.
                    if(bitmap.PixelSize.Width!=(pair.Key=="right"?640:480) || bitmap.PixelSize.Height!=(pair.Key=="right"?360:180)) { bitmap.Dispose(); throw new InvalidDataException("Content image dimensions"); }
                    banner.Image=bitmap;
                }
            }
            if (obj.TryGetValue("news", out var n) && n != null)
            {
                var m = Map(n);
                result.NewsTitle=Text(m,"title",100);
                result.NewsText=Text(m,"text",1200);
                result.NewsDate=Text(m,"date",10);
                if (!DateTime.TryParseExact(result.NewsDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)) throw new InvalidDataException("News date");
            }
            return result;
        }
        catch { result.Dispose(); throw; }
    }
    /// <summary>
    /// Walks JPEG segments from the start-of-image marker up to the first frame header. It stops
    /// and throws if start-of-scan or end-of-image comes first, or if the data runs out.
    /// </summary>
    static void CheckJpeg(byte[] bytes,int width,int height)
    {
        if(bytes.Length<12 || bytes.Length>135_000 || bytes[0]!=0xff || bytes[1]!=0xd8) throw new InvalidDataException("JPEG required");
        int pos=2;
        while(pos+3<bytes.Length)
        {
            if(bytes[pos++]!=0xff) throw new InvalidDataException("JPEG marker");
            while(pos<bytes.Length && bytes[pos]==0xff) pos++;
            if(pos>=bytes.Length) break;
            var marker=bytes[pos++];
            if(marker==0xda || marker==0xd9) break;
            // TEM and RST0–RST7 are standalone markers with no length field.
            if(marker==0x01 || (marker>=0xd0 && marker<=0xd7)) continue;
            if(pos+2>bytes.Length) break;
            // The big-endian length counts its own two bytes, so pos+length is the next marker's
            // 0xFF.
            var length=(bytes[pos]<<8)|bytes[pos+1];
            if(length<2 || pos+length>bytes.Length) throw new InvalidDataException("JPEG segment size");
            // SOF0–SOF15, leaving out DHT (C4), JPG (C8) and DAC (CC), which share that range.
            if((marker>=0xc0 && marker<=0xcf) && marker!=0xc4 && marker!=0xc8 && marker!=0xcc)
            {
                // After the length comes a precision byte, then the height, then the width. A
                // right banner needs 0x0168 (360) and then 0x0280 (640).
                if(length<8 || ((bytes[pos+3]<<8)|bytes[pos+4])!=height || ((bytes[pos+5]<<8)|bytes[pos+6])!=width) throw new InvalidDataException("JPEG frame size");
                return;
            }
            pos+=length;
        }
        throw new InvalidDataException("JPEG dimensions missing");
    }
}

sealed class ClipboardCache:IDisposable
{
    /// <summary>
    /// 16 GiB total reservation and 512 MiB of disk that must stay free.
    /// </summary>
    internal const long Quota=16L*1024*1024*1024, Reserve=512L*1024*1024;
    const int MaxFolders=128, MaxNodes=32768;
    readonly string root;
    readonly Func<long> available;
    readonly long quota, reserve;
    static int recoveryStarted;
    // Bounded asynchronous janitor: never adds shutdown work, never recurses,
    // and runs at most once per process.
    internal static void RecoverOnce()
    {
        // Only the first caller starts the scan, and later calls return at once.
        if(Interlocked.Exchange(ref recoveryStarted,1)!=0) return;
        Task.Run(()=>{
            try{new ClipboardCache().Recover();}
            catch(IOException){}catch(UnauthorizedAccessException){}catch(System.Security.SecurityException){}
        });
    }
    internal ClipboardCache(string? root=null,Func<long>? available=null,long quota=Quota,long reserve=Reserve)
    { this.root=Path.GetFullPath(root??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolderOption.Create),"soldelin","clipboard-cache")); this.available=available??(()=>new DriveInfo(this.root).AvailableFreeSpace); this.quota=quota; this.reserve=reserve; CheckPath(this.root); Directory.CreateDirectory(this.root,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute); File.SetUnixFileMode(this.root,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute); CheckPath(this.root); }
    static void CheckPath(string path)
    {
        var item=Path.GetFullPath(path);
        while(item!=null)
        {
            // Every ancestor up to the filesystem root is checked, and any existing reparse point
            // (such as a symlink) is rejected.
            if((File.Exists(item) || Directory.Exists(item)) && ((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)) throw new IOException("Clipboard cache redirect");
            item=Path.GetDirectoryName(item);
        }
    }
    FileStream Lock()
    { CheckPath(root); var path=Path.Combine(root,".quota-lock"); CheckPath(path); for(var i=0;;i++) try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){if(i>=40) throw new IOException("Временное хранилище файлов занято. Повторите вставку."); Thread.Sleep(25);} }
    static bool CacheName(string path)=>Guid.TryParseExact(Path.GetFileName(path),"N",out _);
    // The marker is outside the exchanged payload. A user sentence spoofing a
    // cache name cannot forge schema/byte metadata, so cleanup never recursively
    // deletes an ordinary user folder merely because the folder basename is a GUID.
    Dictionary<string,object?>? Marker(string path)
    { var file=Path.Combine(path,".soldelin-cache.json"); CheckPath(file); if(!File.Exists(file)) return null; using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read); if(stream.Length>2048)return null; using var reader=new StreamReader(stream);
      // Malformed, oversized or out-of-range markers count as absent, not as errors.
      try{var o=new Linux.ClipboardJson{MaxJsonLength=2048,RecursionLimit=4}.Deserialize<Dictionary<string,object?>>(reader.ReadToEnd()); return o!=null&&o.TryGetValue("purpose",out var p)&&p as string=="soldelin-clipboard-cache-v1"&&o.TryGetValue("bytes",out var b)&&(Convert.ToInt64(b)>=0&&Convert.ToInt64(b)<=Quota)?o:null;}catch(Exception e) when(e is InvalidDataException or ArgumentException or InvalidOperationException or FormatException or OverflowException){return null;} }
    // One traversal, whether while holding the lock or during a bounded async
    // recovery scan, may enumerate at most 32768 filesystem objects total.
    static void Walk(string path,int depth,ref int nodes,ref long bytes,List<string>? files,List<string>? dirs)
    { if(depth>33 || ++nodes>MaxNodes) throw new IOException("Clipboard cache traversal limit"); CheckPath(path); foreach(var file in Directory.EnumerateFiles(path)) { if(++nodes>MaxNodes) throw new IOException("Clipboard cache traversal limit"); CheckPath(file); bytes=checked(bytes+new FileInfo(file).Length); files?.Add(file);} foreach(var sub in Directory.EnumerateDirectories(path)) Walk(sub,depth+1,ref nodes,ref bytes,files,dirs); dirs?.Add(path); }
    bool DeleteInactive(string path)
    { var marker=Marker(path); var lockFile=Path.Combine(path,".soldelin-cache.lock"); CheckPath(lockFile);
      // An abdicated lease intentionally leaves an empty lock for immediate
      // cleanup. A live lease retains its FileStream; a crash releases it.
      // No timestamp can be spoofed or prematurely expire.
      if(marker==null) { if(!File.Exists(lockFile) || new FileInfo(lockFile).Length!=0) return false; foreach(var ignored in Directory.EnumerateDirectories(path)) return false; foreach(var file in Directory.EnumerateFiles(path)) if(file!=lockFile && file!=Path.Combine(path,".soldelin-cache.json")) return false; var orphanMarker=Path.Combine(path,".soldelin-cache.json"); if(File.Exists(orphanMarker) && new FileInfo(orphanMarker).Length>2048) return false; }
      // No local timeout: a lease is either live (lock held/file retained) or
      // abandoned by crash/process exit. FileShare.None acquisition is the proof.
      using(var holder=new FileStream(lockFile,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
      { int nodes=0; long bytes=0; var files=new List<string>(); var dirs=new List<string>(); Walk(path,0,ref nodes,ref bytes,files,dirs); foreach(var file in files) if(file!=lockFile && file!=Path.Combine(path,".soldelin-cache.json")) File.Delete(file); for(var i=0;i<dirs.Count-1;i++) Directory.Delete(dirs[i],false); }
      // The lock file is deleted only after the holder closes, and the folder itself goes last.
      File.Delete(lockFile); File.Delete(Path.Combine(path,".soldelin-cache.json")); Directory.Delete(path,false); return true; }
    void Sweep()
    { var count=0; foreach(var folder in Directory.EnumerateDirectories(root)) { if(++count>MaxFolders) throw new IOException("Временное хранилище содержит слишком много папок."); if(CacheName(folder)) try{DeleteInactive(folder);}catch(IOException){}catch(UnauthorizedAccessException){} } }
    long Used()
    { long total=0; var count=0; foreach(var folder in Directory.EnumerateDirectories(root)) { if(++count>MaxFolders) throw new IOException("Временное хранилище содержит слишком много папок."); CheckPath(folder); var marker=CacheName(folder)?Marker(folder):null; if(marker!=null){ var reserved=Convert.ToInt64(marker["bytes"]); if(reserved<0||reserved>quota) throw new IOException("Clipboard cache reservation limit"); total=checked(total+reserved);} else { int nodes=0; long size=0; Walk(folder,0,ref nodes,ref size,null,null); total=checked(total+size);} } return total; }
    internal void Recover(){ using var l=Lock(); Sweep(); }
    /// <summary>
    /// The size check comes first, then the lock is taken and held through folder creation so
    /// concurrent creators see this reservation. Comparing against quota-bytes avoids overflow:
    /// with 15 GiB used, a 2 GiB request fails since 15 &gt; 14.
    /// </summary>
    internal Lease Create(long bytes)
    { if(bytes<0||bytes>quota) throw new IOException("Для вставки доступно до 16 ГБ временного места. Большие файлы передайте через окно «Передать файлы»."); using var l=Lock(); Sweep(); if(Used()>quota-bytes) throw new IOException("Временное хранилище заполнено. Завершите другие передачи или используйте окно «Передать файлы»."); var free=available(); if(free<checked(bytes+reserve)) throw new IOException("Недостаточно места для вставки файлов. На диске должно остаться не менее 512 МБ.");
      var path=Path.Combine(root,Guid.NewGuid().ToString("N")); CheckPath(path); Directory.CreateDirectory(path,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
      // The lock file is kept open in the Lease. On any failure everything created so far is
      // deleted, ending with the folder itself.
      FileStream? held=null; try{held=new FileStream(Path.Combine(path,".soldelin-cache.lock"),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read); using var markerFile=new FileStream(Path.Combine(path,".soldelin-cache.json"),FileMode.CreateNew,FileAccess.Write,FileShare.None); using var writer=new StreamWriter(markerFile); writer.Write(new Linux.ClipboardJson().Serialize(new{purpose="soldelin-clipboard-cache-v1",bytes})); return new Lease(this,path,bytes,held);}catch{held?.Dispose(); try{int nodes=0; long notused=0; var files=new List<string>(); var dirs=new List<string>(); Walk(path,0,ref nodes,ref notused,files,dirs); foreach(var file in files) File.Delete(file); foreach(var dir in dirs) Directory.Delete(dir,false);}catch(IOException){} throw; }
    }
    internal sealed class Lease:IDisposable
    { readonly ClipboardCache cache; FileStream? held; internal readonly string Path; internal readonly long Bytes; internal Lease(ClipboardCache cache,string path,long bytes,FileStream held){this.cache=cache;Path=path;Bytes=bytes;this.held=held;}
      // A cache allowance cannot bypass the free-space reserve.
      internal void CheckSpace(){ if(cache.available()<cache.reserve+65536) throw new IOException("На диске недостаточно свободного места. Передача файлов остановлена."); }
      /// <summary>
      /// The exchange makes disposal happen once even under concurrent calls. The lock stream is
      /// closed before Remove so DeleteInactive can open it exclusively.
      /// </summary>
      public void Dispose(){var h=Interlocked.Exchange(ref held,null); if(h==null)return; h.Dispose(); cache.Remove(Path);} }
    /// <summary>
    /// Only direct GUID-named children of the root are removed. Failures are ignored, which leaves
    /// the folder for a later sweep.
    /// </summary>
    void Remove(string path){try{if(Path.GetDirectoryName(path)!=root || !CacheName(path)) throw new IOException("Clipboard cleanup scope"); using var l=Lock(); DeleteInactive(path);}catch(IOException){}catch(UnauthorizedAccessException){}}
    public void Dispose(){}
}
public sealed class ClipboardFileEntry
{
    public string Name{get;set;}
    public bool Directory{get;set;}
    public long Size{get;set;}
}
/// <summary>
/// Plain settable data carrier that pairs a token with file entries, with no validation here.
/// </summary>
public sealed class ClipboardFileOffer
{
    public string Token{get;set;}
    public ClipboardFileEntry[] Entries{get;set;}
}
