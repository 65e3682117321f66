/*
 * Moves copied files and folders between two peers over a packet channel supplied by the caller.
 * Publish snapshots local paths into a validated offer and sends it, and the peer pulls each file
 * back chunk by chunk with Materialize. Every packet carries a kind in field 1 and a 32-character
 * offer token in field 2, and Receive dispatches on the kind to either side's state. The sending
 * side keeps one offer, its source list and a single open read stream, served in order by one
 * background thread; the receiving side keeps one remote offer and at most one outstanding chunk
 * request. The lock gate guards offer state and sourceGate guards the open stream, and whenever
 * both are held sourceGate is taken first.
 */
using System.Collections.Concurrent;
using System.Linq;
using SoldeLin.Compatibility;
using SoldeLin.Linux;

namespace SoldeLin.Client;

public sealed class ClipboardFileTransfer : IDisposable
{
    /// <summary>
    /// Chunk is the payload of one data packet (64 KiB); MaximumPacket (192 KiB) bounds every
    /// packet sent or accepted; MaximumEntries caps files plus folders in one offer.
    /// </summary>
    public const int Chunk=64*1024,MaximumPacket=192*1024,MaximumEntries=8192;
    /// <summary>
    /// 1024^4 bytes, one TiB, limits a single file and also the sum over an offer.
    /// </summary>
    private const long MaximumSize=1024L*1024*1024*1024;
    private readonly Action<byte[]> send;
    private readonly Func<bool> maySend,mayReceive;
    private readonly Func<string,string>? validateSource;
    /// <summary>
    /// When set, Materialize takes its cache from this factory instead of a new ClipboardCache.
    /// </summary>
    internal Func<ClipboardCache>? CacheFactory;
    private readonly object gate=new(),sendGate=new(),sourceGate=new();
    /// <summary>
    /// Cache leases from running or completed downloads; one is released when its download fails,
    /// the rest by Dispose.
    /// </summary>
    private readonly List<ClipboardCache.Lease> caches=[];
    /// <summary>
    /// Capacity 2: Receive uses TryAdd, so chunk requests arriving while two are queued are dropped
    /// rather than blocking the receive path.
    /// </summary>
    private readonly BlockingCollection<Action> sourceRequests=new(2);
    /// <summary>
    /// Snapshot of each offered entry in offer order, so a request's index selects the matching
    /// entry.
    /// </summary>
    private Source[]? sources;
    private ClipboardFileOffer? local,remote;
    /// <summary>
    /// Completed true by the peer's acknowledgement, false when the local offer is cancelled, or
    /// faulted when the peer refuses.
    /// </summary>
    private TaskCompletionSource<bool>? accepted;
    /// <summary>
    /// The single chunk request Materialize is blocked on; Receive matches incoming data against
    /// its token, index and offset.
    /// </summary>
    private Waiting? waiting;
    private FileStream? sourceStream;
    /// <summary>
    /// sourceIndex is -1 whenever no stream is open; materializing is 0 or 1 and is switched
    /// atomically.
    /// </summary>
    private int sourceIndex=-1,materializing;
    /// <summary>
    /// Bumped by Publish and CancelLocal so an in-flight Publish can tell that its selection was
    /// superseded.
    /// </summary>
    private int generation;
    private long sourceOffset;
    private readonly CancellationTokenSource lifetime=new();
    private bool disposed;
    /// <summary>
    /// Time the local offer was stored; ReadSource serves it for 15 minutes only.
    /// </summary>
    private DateTime offered;
    public ClipboardFileTransfer(Action<byte[]> send,Func<bool> maySend,Func<bool> mayReceive,Func<string,string>? validateSource=null)
    {
        this.send=send;this.maySend=maySend;this.mayReceive=mayReceive;this.validateSource=validateSource;
        // The consumer thread runs queued reads one at a time and ends once Dispose calls
        // CompleteAdding.
        new Thread(()=>{foreach(var request in sourceRequests.GetConsumingEnumerable())request();}){IsBackground=true,Name="SoldeLin clipboard files"}.Start();
    }
    public event Action<ClipboardFileOffer>? Offered;
    public event Action<long,long>? Progress;
    private static ClipboardJson Json()=>new(){MaxJsonLength=128*1024,RecursionLimit=12};
    private static void Token(string? value)
    {
        // Only a 32-character GUID in "N" form (hex digits without dashes) passes.
        if(value is null||value.Length!=32||!Guid.TryParseExact(value,"N",out _))throw new InvalidDataException("Clipboard offer token");
    }
    /// <summary>
    /// Rejects any offer whose text, token, entry list, names or sizes break the limits, so later
    /// code can rely on them.
    /// </summary>
    public static ClipboardFileOffer ParseOffer(string text)
    {
        if(text is null||text.Length>128*1024)throw new InvalidDataException("Clipboard offer size");
        var offer=Json().Deserialize<ClipboardFileOffer>(text)??throw new InvalidDataException("Clipboard offer");
        Token(offer.Token);
        if(offer.Entries is null||offer.Entries.Length<1||offer.Entries.Length>MaximumEntries)throw new InvalidDataException("Clipboard file count");
        // Keyed by every entry name seen so far, with true for folders; case-insensitive, so "A"
        // and "a" count as duplicates.
        var directories=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
        long total=0;
        foreach(var entry in offer.Entries)
        {
            if(entry is null||entry.Name is null||entry.Name.Length>2048||entry.Name.Contains('/'))throw new InvalidDataException("Clipboard filename");
            var parts=entry.Name.Split('\\');
            if(parts.Length>32)throw new InvalidDataException("Clipboard nesting");
            foreach(var part in parts)TransferPaths.Name(part);
            if(directories.ContainsKey(entry.Name)||entry.Size is<0 or>MaximumSize||(entry.Directory&&entry.Size!=0))throw new InvalidDataException("Clipboard entry");
            // A nested name needs its parent listed earlier as a folder: "a\b\c.txt" is accepted
            // only after "a\b", which in turn needs "a" before it.
            if(parts.Length>1)
            {
                var parent=entry.Name[..entry.Name.LastIndexOf('\\')];
                if(!directories.TryGetValue(parent,out var parentDirectory)||!parentDirectory)throw new InvalidDataException("Clipboard parent directory");
            }
            // checked turns a wrapping sum into OverflowException, and the running total must also
            // stay within one TiB.
            directories[entry.Name]=entry.Directory;checked{total+=entry.Size;}
            if(total>MaximumSize)throw new InvalidDataException("Clipboard total size");
        }
        return offer;
    }
    /// <summary>
    /// Requires an absolute path, then checks the path and each ancestor up to the root, failing if
    /// any is a reparse point such as a symbolic link; the optional validateSource hook may then
    /// replace or refuse the path.
    /// </summary>
    private string SourcePath(string path)
    {
        if(!Path.IsPathFullyQualified(path))throw new IOException("Выберите файл на локальном диске");
        path=Path.GetFullPath(path);
        for(var cursor=path;!string.IsNullOrEmpty(cursor);cursor=Path.GetDirectoryName(cursor))
            if((File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)throw new IOException("Копирование ссылок через буфер недоступно");
        return validateSource?.Invoke(path)??path;
    }
    /// <summary>
    /// Depth-first walk that appends a folder's entry before its contents, which gives the
    /// parent-first order ParseOffer demands; relative names join components with a backslash.
    /// </summary>
    private void Collect(string path,string relative,List<ClipboardFileEntry> entries,List<Source> selected,int depth)
    {
        lifetime.Token.ThrowIfCancellationRequested();
        // Depth 31 is the deepest allowed, matching the 32-component limit on names.
        if(depth>31||entries.Count>=MaximumEntries)throw new IOException("В буфере слишком много файлов или вложенных папок");
        path=SourcePath(path);
        var directory=Directory.Exists(path);var info=new FileInfo(path);var size=directory?0:info.Length;
        if(size>MaximumSize)throw new IOException("Файл слишком велик");
        entries.Add(new(){Name=relative,Directory=directory,Size=size});
        // Size and last-write ticks are recorded so ReadSource can refuse a file changed after it
        // was offered.
        selected.Add(new(){Path=path,Directory=directory,Size=size,Ticks=directory?0:info.LastWriteTimeUtc.Ticks});
        if(directory)foreach(var child in Directory.EnumerateFileSystemEntries(path))Collect(child,relative+"\\"+TransferPaths.Name(Path.GetFileName(child)),entries,selected,depth+1);
    }
    /// <summary>
    /// The returned task completes once the peer acknowledges the offer; it fails if sending is
    /// disabled, the selection is invalid, it was superseded, or no acknowledgement arrives within
    /// 15 seconds.
    /// </summary>
    public Task Publish(string[] paths)
    {
        if(paths is null||paths.Length==0||paths.Length>MaximumEntries)throw new InvalidDataException("Clipboard selection");
        // Copied so changes the caller makes after the call do not affect the background walk.
        paths=(string[])paths.Clone();
        int ticket;
        lock(sourceGate)
        {
            // Any earlier local offer is cancelled and a new ticket taken, and its open read
            // stream is closed under sourceGate.
            lock(gate){Check();CancelLocalLocked();ticket=++generation;}
            sourceStream?.Dispose();sourceStream=null;sourceIndex=-1;
        }
        return Task.Run(()=>
        {
            if(!maySend())throw new IOException("Передача файлов через буфер отключена");
            var entries=new List<ClipboardFileEntry>();var selected=new List<Source>();
            // TrimEnd lets "/home/u/dir/" yield the name "dir" instead of an empty one.
            foreach(var path in paths)Collect(path,TransferPaths.Name(Path.GetFileName(path.TrimEnd('/'))),entries,selected,0);
            // Round-trips the offer through JSON so the outgoing offer passes the same checks the
            // peer applies.
            var offer=ParseOffer(Json().Serialize(new ClipboardFileOffer{Token=Guid.NewGuid().ToString("N"),Entries=[.. entries]}));
            TaskCompletionSource<bool> confirmation;
            lock(gate)
            {
                // A Publish or CancelLocal that ran meanwhile changed generation, so this older
                // selection is abandoned.
                Check();if(ticket!=generation)throw new OperationCanceledException("Буфер обмена изменился");
                local=offer;sources=[.. selected];offered=DateTime.UtcNow;accepted=confirmation=new();
            }
            Send(new Wire.Writer().Number(1,1).Text(2,offer.Token).Text(3,Json().Serialize(offer)));
            // Wait returns false after 15 seconds; a false result means the offer was cancelled
            // locally, and a refusal from the peer rethrows its exception through GetResult.
            if(!confirmation.Task.Wait(15000,lifetime.Token)||!confirmation.Task.GetAwaiter().GetResult())throw new IOException("Удалённое устройство не подтвердило буфер файлов");
        },lifetime.Token);
    }
    private void Check(){if(disposed)throw new ObjectDisposedException(nameof(ClipboardFileTransfer));}
    /// <summary>
    /// Drops the peer's offer, fails any chunk wait in progress and tells the peer with kind 5;
    /// send failures are ignored.
    /// </summary>
    public void CancelRemote()
    {
        string? token;lock(gate){token=remote?.Token;remote=null;waiting?.Reply.TrySetException(new IOException("Буфер обмена изменился"));}
        if(token is not null)try{Send(new Wire.Writer().Number(1,5).Text(2,token));}catch(IOException){}catch(ObjectDisposedException){}
    }
    /// <summary>
    /// Packets over MaximumPacket are refused; sendGate serializes callers of send, and Check
    /// throws once Dispose has marked the instance.
    /// </summary>
    private void Send(Wire.Writer value)
    {
        var bytes=value.ToArray();if(bytes.Length>MaximumPacket)throw new InvalidDataException("Clipboard packet limit");
        lock(sendGate){lock(gate)Check();send(bytes);}
    }
    internal bool HasRemoteOffer(ClipboardFileOffer? offer)
    {
        lock(gate)return !disposed&&mayReceive()&&offer is not null&&remote?.Token==offer.Token;
    }
    /// <summary>
    /// Kind 6 tells the publisher the offer arrived; nothing is sent while receiving is disabled.
    /// </summary>
    public void Acknowledge(ClipboardFileOffer offer)
    {
        if(mayReceive())Send(new Wire.Writer().Number(1,6).Text(2,offer.Token));
    }
    /// <summary>
    /// Dispatches one packet by kind: 1 offer, 2 chunk request, 3 chunk data, 4 read failure, 5
    /// cancel, 6 acknowledgement, 7 refusal; unknown kinds throw.
    /// </summary>
    public void Receive(byte[] bytes)
    {
        if(bytes is null||bytes.Length==0||bytes.Length>MaximumPacket)throw new InvalidDataException("Clipboard packet size");
        var reader=new Wire.Reader(bytes);reader.Unique(1,0);reader.Unique(2,2);var kind=checked((int)reader.Number(1));var token=reader.Text(2);Token(token);
        if(kind==1)
        {
            if(!mayReceive())
            {
                // A refused offer is answered with kind 7 so the publisher's wait fails at once.
                Send(new Wire.Writer().Number(1,7).Text(2,token));
                return;
            }
            reader.Unique(3,2);
            var offer=ParseOffer(reader.Text(3));
            if(offer.Token!=token)throw new InvalidDataException("Clipboard token mismatch");
            // A newer offer replaces the old one and fails any chunk wait for it; Offered is
            // raised after the lock is released.
            lock(gate){Check();waiting?.Reply.TrySetException(new IOException("Буфер обмена изменился"));remote=offer;}
            Offered?.Invoke(offer);return;
        }
        if(kind==6)
        {
            lock(gate)if(local?.Token==token&&accepted is not null&&maySend())accepted.TrySetResult(true);
            return;
        }
        if(kind==7)
        {
            lock(gate)if(local?.Token==token&&accepted is not null)accepted.TrySetException(new IOException("Приём файлов на удалённом устройстве запрещён"));
            // Also cancels the local offer, but only if the token still matches.
            CancelLocal(token);return;
        }
        if(kind==5)
        {
            bool ownedOffer=false;
            lock(gate)
            {
                // The peer cancelled: fail a matching download wait, forget its offer, and cancel
                // ours when the token is our local offer.
                ownedOffer=local?.Token==token;
                if(waiting?.Token==token)waiting.Reply.TrySetException(new IOException("Передача отменена на другом компьютере"));
                if(remote?.Token==token)remote=null;
            }
            if(ownedOffer)CancelLocal(token);
            return;
        }
        if(kind==2)
        {
            if(!maySend())return;
            reader.Unique(4,0);reader.Unique(5,0);var index=reader.Number(4);var offset=reader.Number(5);
            // An offset above one TiB cannot fall inside any file, so such requests are rejected
            // here.
            if(index>int.MaxValue||offset>(ulong)(1024L*1024*1024*1024))throw new InvalidDataException("Clipboard request bounds");
            // Reading happens on the background thread; if the queue already holds two requests
            // this one is silently dropped.
            lock(gate){Check();sourceRequests.TryAdd(()=>ReadSource(token,(int)index,(long)offset));}
            return;
        }
        if(kind==3)
        {
            if(!mayReceive())
            {
                lock(gate)if(waiting?.Token==token)waiting.Reply.TrySetException(new IOException("Приём файлов отключён"));
                return;
            }
            reader.Unique(4,0);reader.Unique(5,0);reader.Unique(6,2);var value=reader.Bytes(6);if(value.Length>Chunk)throw new InvalidDataException("Clipboard chunk size");
            lock(gate)
            {
                // Data for a stale or different request is ignored, leaving the waiter to time out
                // or to receive the right packet.
                if(waiting is null||waiting.Token!=token||reader.Number(4)!=(ulong)waiting.Index||reader.Number(5)!=(ulong)waiting.Offset)return;
                waiting.Reply.TrySetResult(value);
            }
            return;
        }
        if(kind==4)
        {
            lock(gate)if(waiting?.Token==token)waiting.Reply.TrySetException(new IOException("Не удалось прочитать скопированный файл"));
            return;
        }
        throw new InvalidDataException("Clipboard packet kind");
    }
    /// <summary>
    /// Serves one chunk request. Reads must be sequential: offset 0 opens the file, and each later
    /// request must name the same index and the offset where the previous chunk ended. For a
    /// 150000-byte file, offsets 0, 65536 and 131072 return 65536, 65536 and 18928 bytes, and the
    /// last read closes the stream. Any failure is reported as kind 4, while a request for an
    /// unknown, expired or disabled offer gets no answer.
    /// </summary>
    private void ReadSource(string token,int index,long offset)
    {
        try
        {
            lock(sourceGate)
            {
                Source source;
                lock(gate)
                {
                    Check();
                    if(!maySend()||local?.Token!=token||DateTime.UtcNow-offered>TimeSpan.FromMinutes(15)
                        ||index<0||index>=sources!.Length)return;
                    source=sources[index];
                }
                // Folders carry no data, and an offset past the end is refused.
                if(source.Directory||offset>source.Size)throw new IOException();
                if(sourceStream is null)
                {
                    if(offset!=0)throw new IOException();
                    var path=SourcePath(source.Path);
                    var info=new FileInfo(path);
                    // The file is checked again against the snapshot from Collect, so one swapped
                    // or edited since the offer is refused.
                    if(info.Length!=source.Size||info.LastWriteTimeUtc.Ticks!=source.Ticks)throw new IOException("Файл изменился после копирования");
                    sourceStream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read,Chunk,FileOptions.SequentialScan);
                    sourceIndex=index;sourceOffset=0;
                }
                if(sourceIndex!=index||sourceOffset!=offset)throw new IOException();
                // A zero-length file returns one empty chunk and closes at once, because the
                // offset already equals the size.
                int length=(int)Math.Min(Chunk,source.Size-offset);var bytes=new byte[length];int position=0;
                while(position<length)
                {
                    int read=sourceStream.Read(bytes,position,length-position);
                    if(read==0)throw new EndOfStreamException();position+=read;
                }
                sourceOffset+=position;
                if(sourceOffset==source.Size){sourceStream.Dispose();sourceStream=null;sourceIndex=-1;}
                if(!maySend())throw new IOException();
                Send(new Wire.Writer().Number(1,3).Text(2,token).Number(4,(uint)index).Number(5,(ulong)offset).Bytes(6,bytes));
            }
        }
        catch(Exception)
        {
            try{Send(new Wire.Writer().Number(1,4).Text(2,token));}catch(IOException){}catch(ObjectDisposedException){}
        }
    }
    /// <summary>
    /// Only one download may run at a time; the flag is cleared however MaterializeCore ends.
    /// </summary>
    public string[] Materialize(ClipboardFileOffer offer,CancellationToken cancellation)
    {
        if(Interlocked.CompareExchange(ref materializing,1,0)!=0)throw new IOException("Передача уже выполняется");
        try{return MaterializeCore(offer,cancellation);}
        finally{Interlocked.Exchange(ref materializing,0);}
    }
    /// <summary>
    /// Downloads every entry of the current remote offer into a fresh cache folder, requesting
    /// chunks one at a time in offer order, and returns the paths of top-level entries. Progress
    /// reports bytes received against the offer total. On any failure the cache is released, the
    /// peer is told to cancel with kind 5, and the exception is rethrown.
    /// </summary>
    private string[] MaterializeCore(ClipboardFileOffer offer,CancellationToken cancellation)
    {
        lock(gate)
        {
            Check();if(!mayReceive()||remote?.Token!=offer.Token)throw new IOException("Буфер файлов уже недоступен");
            if(waiting is not null)throw new IOException("Передача уже выполняется");
        }
        long expected=0,received=0;foreach(var item in offer.Entries)checked{expected+=item.Size;}
        // Create gets the expected byte total; CheckSpace is then called before each chunk.
        var cache=(CacheFactory is null?new ClipboardCache():CacheFactory()).Create(expected);
        var root=Path.Combine(cache.Path,"files");
        lock(gate)caches.Add(cache);
        var paths=new List<string>();
        try
        {
            Directory.CreateDirectory(root);
            for(int index=0;index<offer.Entries.Length;index++)
            {
                cancellation.ThrowIfCancellationRequested();lifetime.Token.ThrowIfCancellationRequested();if(!mayReceive())throw new IOException("Передача файлов отключена");
                var entry=offer.Entries[index];var target=Destination(root,entry.Name);
                // Only top-level entries are returned; nested ones are reached through their
                // folders.
                if(!entry.Name.Contains('\\'))paths.Add(target);
                if(entry.Directory)Directory.CreateDirectory(target);
                else
                {
                    // CreateNew fails if the target exists, and on Unix the file is readable and
                    // writable by its owner only.
                    using var output=new FileStream(target,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None,BufferSize=Chunk,Options=FileOptions.SequentialScan,UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite});
                    long position=0;
                    // A do-while loop, so a zero-byte file still makes one request and receives
                    // its empty chunk.
                    do
                    {
                        cancellation.ThrowIfCancellationRequested();lifetime.Token.ThrowIfCancellationRequested();cache.CheckSpace();
                        var request=new Waiting{Token=offer.Token,Index=index,Offset=position};
                        lock(gate)
                        {
                            Check();if(remote is null||remote.Token!=offer.Token||!mayReceive())throw new IOException("Буфер файлов изменился");
                            // Setting waiting before sending the request lets Receive match a
                            // reply that arrives before Wait starts.
                            waiting=request;
                        }
                        Send(new Wire.Writer().Number(1,2).Text(2,offer.Token).Number(4,(uint)index).Number(5,(ulong)position));
                        try
                        {
                            using var link=CancellationTokenSource.CreateLinkedTokenSource(cancellation,lifetime.Token);
                            // Each chunk gets 30 seconds, and cancellation or Dispose makes Wait
                            // throw instead.
                            if(!request.Reply.Task.Wait(30000,link.Token))throw new IOException("Время ожидания файла истекло");
                            var bytes=request.Reply.Task.GetAwaiter().GetResult();
                            // A chunk must be exactly Chunk bytes, or the remainder for the last
                            // one.
                            if(bytes.Length!=Math.Min(Chunk,entry.Size-position))throw new InvalidDataException("Clipboard file length");
                            if(!mayReceive())throw new IOException("Передача файлов отключена");
                            output.Write(bytes,0,bytes.Length);position+=bytes.Length;
                            received+=bytes.Length;Progress?.Invoke(received,expected);
                        }
                        finally{lock(gate)if(ReferenceEquals(waiting,request))waiting=null;}
                    }while(position<entry.Size);
                    // Flush(true) pushes the data through to the disk before the next entry.
                    output.Flush(true);
                }
            }
            return paths.ToArray();
        }
        catch
        {
            lock(gate)caches.Remove(cache);cache.Dispose();
            try{Send(new Wire.Writer().Number(1,5).Text(2,offer.Token));}catch(IOException){}catch(ObjectDisposedException){}
            throw;
        }
    }
    /// <summary>
    /// Maps a backslash-separated relative name to a path under root, rejecting names outside the
    /// limits, any result that escapes root, and any existing folder on the way that is a reparse
    /// point.
    /// </summary>
    public static string Destination(string root,string relative)
    {
        if(string.IsNullOrEmpty(relative)||relative.Length>2048||relative.Contains('/'))throw new InvalidDataException("Clipboard filename");
        var parts=relative.Split('\\');if(parts.Length>32)throw new InvalidDataException("Clipboard nesting");
        foreach(var part in parts)TransferPaths.Name(part);
        var target=Path.GetFullPath(Path.Combine(root,Path.Combine(parts)));
        // bound ends with "/" so a sibling such as "root2" does not pass the prefix test.
        var bound=Path.GetFullPath(root).TrimEnd('/')+"/";
        if(!target.StartsWith(bound,StringComparison.Ordinal))throw new InvalidDataException("Clipboard destination outside cache");
        // The walk stops at root itself, since bound without its slash has root's length.
        for(var cursor=Path.GetDirectoryName(target);cursor!=null&&cursor.Length>=bound.Length-1;cursor=Path.GetDirectoryName(cursor))
            if(Directory.Exists(cursor)&&(File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)throw new IOException("Clipboard cache redirect");
        return target;
    }
    /// <summary>
    /// Caller holds gate. Resolving false ends a waiting Publish with an error.
    /// </summary>
    private void CancelLocalLocked(){accepted?.TrySetResult(false);local=null;sources=null;}
    /// <summary>
    /// With expected, cancels only if that token is still the local offer; bumping generation also
    /// aborts a Publish still collecting files.
    /// </summary>
    public void CancelLocal(string? expected=null)
    {
        lock(sourceGate)
        {
            lock(gate)
            {
                if(expected is not null&&local?.Token!=expected)return;
                generation++;CancelLocalLocked();
            }
            sourceStream?.Dispose();sourceStream=null;sourceIndex=-1;
        }
    }
    /// <summary>
    /// Idempotent. Marks the instance, cancels the local offer, stops the worker thread, fails any
    /// download wait and cancels lifetime. Cache leases are released in the background once no
    /// download is running, after waiting up to 35 seconds (350 × 100 ms); if one is still running,
    /// they are left alone.
    /// </summary>
    public void Dispose()
    {
        lock(gate)
        {
            if(disposed)return;
            disposed=true;CancelLocalLocked();sourceRequests.CompleteAdding();waiting?.Reply.TrySetException(new IOException("Соединение завершено"));remote=null;
        }
        lifetime.Cancel();
        lock(sourceGate){sourceStream?.Dispose();sourceStream=null;}
        _=Task.Run(()=>
        {
            for(int attempt=0;attempt<350&&Volatile.Read(ref materializing)!=0;attempt++)Thread.Sleep(100);
            if(Volatile.Read(ref materializing)!=0)return;
            ClipboardCache.Lease[] items;lock(gate)items=[.. caches];foreach(var cache in items)cache.Dispose();
        });
    }
    /// <summary>
    /// Ticks is the file's last write time in UTC ticks, and zero for folders.
    /// </summary>
    private sealed class Source{public string Path="";public long Size,Ticks;public bool Directory;}
    /// <summary>
    /// Reply is completed by Receive with the chunk bytes or with an error.
    /// </summary>
    private sealed class Waiting{public string Token="";public int Index;public long Offset;public readonly TaskCompletionSource<byte[]> Reply=new();}
}
