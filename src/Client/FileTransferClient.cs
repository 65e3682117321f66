/*
 * Turns file-browsing and transfer requests for a remote device into nested protocol messages
 * passed to a caller-supplied send delegate, and decodes the replies fed in through Receive.
 * Listing and metadata calls (create, rename, remove) block the caller on a TaskCompletionSource
 * that Receive completes, for up to 15 seconds. A single transfer job at a time is tracked by the
 * job id and by counters guarded by gate. Downloads write chunks from Receive into a hidden
 * partial file that Finish moves into place, while uploads stream the file from a background task
 * once the remote accepts. A timer fails a stalled job, and Dispose ends everything pending.
 */
using System.Diagnostics;
using static SoldeLin.Compatibility.Wire;

namespace SoldeLin.Client;

/// <summary>
/// Lists, edits and transfers files on the remote device. Downloads go into a unique
/// partial file that is moved to the destination only when complete.
/// </summary>
public sealed class FileTransferClient:IDisposable {
    /// <summary>
    /// Read size for uploads, file buffer size, and the largest decoded download block: 131072
    /// bytes (128 KiB).
    /// </summary>
    private const int Chunk=131072;

    private readonly Action<byte[]> send;
    private readonly Timer expiry;
    private readonly object gate=new();
    /// <summary>
    /// Pending metadata commands keyed by command number, capped at four and removed in Metadata's
    /// finally block.
    /// </summary>
    private readonly Dictionary<int,TaskCompletionSource<bool>> metadata=new();
    private readonly object commandGate=new();
    /// <summary>
    /// Stopwatch timestamp of the last command built by Action, used to space commands apart.
    /// </summary>
    private long lastCommand;
    /// <summary>
    /// One counter supplies both metadata command numbers and transfer job ids, so the two never
    /// share a number; the first id handed out is 101.
    /// </summary>
    private int sequence=100;
    /// <summary>
    /// Id of the active transfer, zero when idle; Busy reads it without taking gate.
    /// </summary>
    private int job;
    private bool upload,closed;
    private long total,transferred;
    private DateTime activity;
    private FileStream? input,output;
    private string? partial,destination;
    private bool replace;
    /// <summary>
    /// Snapshot of an existing destination taken in Download; Finish refuses to replace the file if
    /// either value has changed since.
    /// </summary>
    private long originalLength;
    private DateTime originalTime;
    /// <summary>
    /// Upload handshakes: confirmed completes when the remote accepts or declines, acknowledged
    /// when it confirms the file was saved; Finish sets both to false.
    /// </summary>
    private TaskCompletionSource<bool>? confirmed,acknowledged;
    /// <summary>
    /// Pending ReadDirectory request, with listingPath holding its normalized path so that replies
    /// for other folders can be told apart.
    /// </summary>
    private TaskCompletionSource<RemoteFileEntry[]>? listing;
    private string? listingPath;

    /// <summary>
    /// 2^40 bytes (1 TiB), the largest transfer Begin accepts; Receive applies the same figure to
    /// listing entries.
    /// </summary>
    private const long Limit=1099511627776L;

    public event Action<string,RemoteFileEntry[]>? Directory;
    public event Action<long,long>? Progress;
    public event Action<bool,string>? Finished;
    public event Action<string>? Failed;
    public Func<Task<bool>>? ConfirmOverwrite;
    public bool Busy=>Volatile.Read(ref job)!=0;

    public FileTransferClient(Action<byte[]> sender) {
        send=sender;
        // Runs every 5 seconds and fails the job only when one is active and activity, set by
        // Begin and NotifyProgress, is more than 90 seconds old; an IOException is swallowed so it
        // does not escape the timer callback.
        expiry=new Timer(_=> {
            if(Busy && DateTime.UtcNow-activity>TimeSpan.FromSeconds(90)) {
                try { Fail("Время ожидания передачи истекло",0); }
                catch(System.IO.IOException) {}
            }
        },null,TimeSpan.FromSeconds(5),TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Wraps a command in field 17 and spaces commands at least 1/30 s apart; with Frequency
    /// 10,000,000 the minimum is 333,333 ticks, so after 100,000 ticks it sleeps
    /// 233,333*1000/10,000,000 = 23 ms plus 1. The sleep happens inside commandGate, so concurrent
    /// callers queue behind it.
    /// </summary>
    private byte[] Action(int kind,Writer data) {
        lock(commandGate) {
            long now=Stopwatch.GetTimestamp(),minimum=Stopwatch.Frequency/30;
            if(lastCommand!=0 && now-lastCommand<minimum) {
                Thread.Sleep((int)(((minimum-(now-lastCommand))*1000)/Stopwatch.Frequency) + 1);
            }
            lastCommand=Stopwatch.GetTimestamp();
        }
        return new Writer().Message(17,new Writer().Message(kind,data)).ToArray();
    }
    /// <summary>
    /// Same nesting under field 18, with no throttling; uploads use it for data blocks and
    /// announcements.
    /// </summary>
    private static byte[] Response(int kind,Writer data)=>new Writer().Message(18,new Writer().Message(kind,data)).ToArray();

    /// <summary>
    /// Fire-and-forget: the reply reaches Receive, which either completes a pending ReadDirectory
    /// or raises Directory.
    /// </summary>
    public void List(string path,bool hidden=false) {
        if(closed || Busy) throw new System.IO.IOException("Дождитесь завершения передачи");
        send(Action(1,new Writer().Text(1,TransferPaths.PathText(path)).Number(2,(uint)(hidden?1:0))));
    }

    /// <summary>
    /// Builds a comparison key so a request and its reply match despite separator, trailing-slash
    /// or case differences; PathText only validates here. "c:/Users/" gives "win:C:\USERS", "C:\"
    /// keeps its backslash as "win:C:\", and "/home/" gives "posix:/home" while "/" stays
    /// "posix:/".
    /// </summary>
    private static string ListingPath(string value) {
        TransferPaths.PathText(value);
        bool windows=value.Length>=2 && char.IsLetter(value[0]) && value[1]==':';
        if(value.IndexOf('\\')>=0 || windows) {
            string path=value.Replace('/','\\');
            string trimmed=path.TrimEnd('\\');
            if(windows && trimmed.Length==2 && path.Length>2 && path[2]=='\\') trimmed+="\\";
            return "win:"+trimmed.ToUpperInvariant();
        }
        string unix=value.TrimEnd('/');
        return "posix:"+(unix.Length==0 && value.StartsWith("/") ? "/" : unix);
    }

    /// <summary>
    /// Only one listing may be pending at a time. The request is registered before List sends, so a
    /// fast reply is not lost, and the finally block clears it only if it is still this call's own.
    /// </summary>
    public RemoteFileEntry[] ReadDirectory(string path,CancellationToken cancellation) {
        string expected=ListingPath(path);
        TaskCompletionSource<RemoteFileEntry[]> result=new();
        lock(gate) {
            if(listing is not null) throw new System.IO.IOException("Дождитесь списка файлов");
            listing=result; listingPath=expected;
        }
        try {
            List(path,true);
            if(!result.Task.Wait(15000,cancellation)) throw new System.IO.IOException("Не удалось получить список файлов");
            // GetResult rethrows the IOException set by Receive or Dispose rather than an
            // AggregateException.
            return result.Task.GetAwaiter().GetResult();
        } finally {
            lock(gate) { if(ReferenceEquals(listing,result)) {listing=null; listingPath=null;} }
        }
    }

    public void CreateDirectory(string path,CancellationToken cancellation)=>Metadata(4,path,null,false,cancellation);
    public void Rename(string path,string name,CancellationToken cancellation)=>Metadata(10,path,TransferPaths.Name(name),false,cancellation);
    public void Remove(string path,bool directory,CancellationToken cancellation)=>Metadata(directory?5:6,path,null,directory,cancellation);

    /// <summary>
    /// Reserves a command number under gate and rejects the call while closed, while a transfer
    /// runs, or when four commands are pending. Field 3 carries the new name for a rename or the
    /// recursive flag for a directory removal. Receive matches the reply by the number in field 1
    /// of response field 3 (failure) or 4 (success). Cancellation makes Wait throw
    /// OperationCanceledException.
    /// </summary>
    private void Metadata(int kind,string path,string? name,bool recursive,CancellationToken cancellation) {
        int command;
        TaskCompletionSource<bool> reply=new();
        lock(gate) {
            if(closed || job!=0 || metadata.Count>=4) throw new System.IO.IOException("Дождитесь завершения действия");
            command=++sequence;
            metadata[command]=reply;
        }
        try {
            Writer request=new Writer().Number(1,(uint)command).Text(2,TransferPaths.PathText(path));
            if(name is not null) request.Text(3,name);
            else if(recursive) request.Number(3,1);
            send(Action(kind,request));
            if(!reply.Task.Wait(15000,cancellation)) throw new System.IO.IOException("Удалённое устройство не ответило");
            reply.Task.GetAwaiter().GetResult();
        } finally {
            lock(gate) metadata.Remove(command);
        }
    }

    /// <summary>
    /// Subscribes to Finished before calling start so a quick completion is not missed. It polls
    /// every 250 ms to honour cancellation and closure, and the finally block sends Cancel if
    /// cancellation was requested. Any job's Finished completes the wait, which works because only
    /// one job runs at a time.
    /// </summary>
    public void TransferAndWait(Action start,CancellationToken cancellation) {
        TaskCompletionSource<bool> reply=new();
        Action<bool,string> complete=(success,error) => {
            if(success) reply.TrySetResult(true);
            else reply.TrySetException(new System.IO.IOException(error));
        };
        Finished+=complete;
        try {
            start();
            while(!reply.Task.Wait(250)) {
                cancellation.ThrowIfCancellationRequested();
                if(closed) throw new System.IO.IOException("Соединение завершено");
            }
            reply.Task.GetAwaiter().GetResult();
        } finally {
            Finished-=complete;
            if(cancellation.IsCancellationRequested) Cancel();
        }
    }

    /// <summary>
    /// Claims the single job slot and resets the counters under gate; size must lie in 0..Limit.
    /// </summary>
    private int Begin(bool sending,long size) {
        lock(gate) {
            if(closed || job!=0) throw new System.IO.IOException("Передача уже выполняется");
            if(size<0 || size>Limit) throw new System.IO.IOException("Недопустимый размер файла");
            activity=DateTime.UtcNow;
            upload=sending; total=size; transferred=0; job=++sequence;
            return job;
        }
    }

    /// <summary>
    /// size is the listed size, and Receive fails the job if the remote reports a different one.
    /// The partial file gets a GUID name in the destination folder and is opened with CreateNew,
    /// which never opens an existing file. Any failure after Begin goes through Finish, which frees
    /// the job and deletes a partial file if one was recorded.
    /// </summary>
    public void Download(string remote,long size,string local,bool overwrite) {
        int id=Begin(false,size);
        try {
            TransferPaths.PathText(remote);
            destination=Path.GetFullPath(local);
            replace=overwrite && File.Exists(destination);
            if(File.Exists(destination) && !replace) throw new System.IO.IOException("Файл уже существует");
            if(replace) {
                FileInfo existing=new(destination); originalLength=existing.Length; originalTime=existing.LastWriteTimeUtc;
            }
            partial=Path.Combine(Path.GetDirectoryName(destination)!,".soldelin-"+Guid.NewGuid().ToString("N")+".part");
            output=new(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,Chunk,FileOptions.WriteThrough);
            send(Action(2,new Writer().Number(1,(uint)id).Text(2,remote)));
        } catch {
            Finish(false,"Не удалось начать загрузку",0);
            throw;
        }
    }

    public void Upload(string local,string remoteDirectory) {
        int id;
        string name=TransferPaths.Name(Path.GetFileName(local));
        TransferPaths.PathText(remoteDirectory);
        // Name checks and opening happen before Begin, so a bad path does not claim the job; if
        // Begin throws, the stream is closed here because input is not yet assigned.
        FileStream source=LinuxFileBoundary.OpenRead(local);
        try { id=Begin(true,source.Length); }
        catch { source.Dispose(); throw; }
        input=source;
        confirmed=new(); acknowledged=new();
        try {
            // Announces the upload as a kind 3 command carrying the remote directory, an entry
            // with the name and size, and the size again, followed by a kind 5 response for the
            // same id.
            send(Action(3,new Writer().Number(1,(uint)id).Text(2,remoteDirectory)
                .Message(3,new Writer().Number(1,4).Text(2,name).Number(4,(ulong)total)).Number(5,(ulong)total)));
            send(Response(5,new Writer().Number(1,(uint)id).Signed(2,0).Number(4,(ulong)total).Number(5,1)));
        } catch {
            Finish(false,"Не удалось начать отправку",0);
            throw;
        }
        // Waits up to 30 s for an acceptance, then sends the file in blocks. Each block is sent
        // and counted under gate so Cancel and Finish cannot interleave with it, and the task
        // stops quietly once the job is no longer current. An empty data block and a kind 4
        // response end the upload, and the task then waits 30 s for the remote's save
        // acknowledgement.
        _=Task.Run(() => {
            try {
                if(!confirmed.Task.Wait(30000) || !confirmed.Task.Result)
                    throw new System.IO.IOException("Передача не подтверждена");
                byte[] buffer=new byte[Chunk];
                int count;
                while(!closed && Current(id) && (count=source.Read(buffer,0,buffer.Length))>0) {
                    lock(gate) {
                        if(!Current(id)) return;
                        // A file that grew past the announced size fails here; one that shrank
                        // fails the check after the loop.
                        if(transferred+count>total) throw new System.IO.IOException("Размер файла изменился");
                        // Copied because buffer is reused by the next Read.
                        byte[] data=new byte[count]; Buffer.BlockCopy(buffer,0,data,0,count);
                        send(Response(2,new Writer().Number(1,(uint)id).Signed(2,0).Bytes(3,data)));
                        transferred+=count;
                    }
                    NotifyProgress();
                }
                if(!Current(id)) return;
                if(transferred!=total) throw new System.IO.IOException("Файл прочитан не полностью");
                send(Response(2,new Writer().Number(1,(uint)id).Signed(2,0).Bytes(3,Array.Empty<byte>())));
                send(Response(4,new Writer().Number(1,(uint)id).Signed(2,0)));
                if(!acknowledged.Task.Wait(30000) || !acknowledged.Task.Result)
                    throw new System.IO.IOException("Нет подтверждения сохранения файла");
                Finish(true,"",0);
            } catch(Exception error) {
                // Errors other than IOException are reported with the generic cancel message, and
                // only while this job is still current, so a job that has already ended is not
                // failed again.
                if(Current(id)) Fail(error is System.IO.IOException ? error.Message : "Передача отменена",0);
            }
        });
    }

    private bool Current(int id) {
        lock(gate) return job==id && !closed;
    }

    /// <summary>
    /// Refreshes activity for the timer and raises Progress outside gate on the calling thread.
    /// </summary>
    private void NotifyProgress() {
        activity=DateTime.UtcNow;
        Progress?.Invoke(transferred,total);
    }

    /// <summary>
    /// Dispatcher for incoming packets. Field 17 carries the remote's acceptance of an upload.
    /// Under field 18, 1 is a listing, 3 a failure, 4 a success or acknowledgement, 5 a file offer
    /// or confirmation request, and 2 a data block. Malformed data throws InvalidDataException back
    /// to the caller.
    /// </summary>
    public void Receive(Reader packet) {
        if(closed) return;
        if(packet.Has(17) && upload && Busy) {
            Reader outer=packet.Child(17);
            if(outer.Has(9)) {
                Reader accepted=outer.Child(9);
                if((long)accepted.Number(1)==job && accepted.Signed(2)==0) {
                    // A nonzero field 4 asks to resume, which is refused; field 3 equal to zero
                    // means the upload was accepted.
                    if(accepted.Number(4)!=0) throw new System.IO.InvalidDataException("Возобновление передачи не поддерживается");
                    confirmed?.TrySetResult(accepted.Number(3)==0);
                }
            }
            return;
        }
        if(!packet.Has(18)) return;
        Reader outerResponse=packet.Child(18);
        if(outerResponse.Has(1)) {
            outerResponse.Unique(1,2);
            Reader directory=outerResponse.Child(1);
            if(directory.Has(1)) directory.Unique(1,0);
            if(directory.Number(1)!=0) return;
            if(directory.Has(2)) directory.Unique(2,2);
            string path=TransferPaths.PathText(directory.Text(2));
            string expected=ListingPath(path);
            // Drops a listing for another folder early, before it is parsed, while a ReadDirectory
            // is waiting.
            lock(gate) if(listing is not null && listingPath!=expected) return;
            List<RemoteFileEntry> items=new();
            foreach(Field item in directory.Fields) if(item.Id==3) {
                // More than 8192 entries throws, so the whole listing fails rather than being cut
                // short.
                if(items.Count>=8192) throw new System.IO.InvalidDataException("В папке слишком много файлов");
                Reader reader=new(item.Data);
                string name=reader.Text(2);
                ulong type=reader.Number(1),size=reader.Number(4);
                // Skips dot entries, sizes over 1 TiB, and names rejected by TransferPaths.Name;
                // type 3 names of the form "C:" bypass that check. Types 1 and above 5 are also
                // skipped, types 2 and 3 become directories, and types 2 and 5 links.
                if(name=="." || name=="..") continue;
                if(size>1099511627776) continue;
                try {
                    if(type!=3 || name.Length!=2 || !char.IsLetter(name[0]) || name[1]!=':') TransferPaths.Name(name);
                } catch(System.IO.InvalidDataException) { continue; }
                if(type==1 || type>5) continue;
                RemoteFileEntry entry=new() { Name=name,Size=(long)size,Directory=type<=3,Link=type==2 || type==5 };
                // Field 5 holds Unix seconds. Zero means no time, and 253402300800 (10000-01-01
                // UTC) and above would exceed DateTime's range.
                entry.Modified=reader.Number(5)>0 && reader.Number(5)<253402300800 ?
                    new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds((double)reader.Number(5)).ToLocalTime() : null;
                items.Add(entry);
            }
            // Directories come first, then names in case-insensitive ordinal order.
            items.Sort((a,b) => b.Directory.CompareTo(a.Directory) is 0 ? StringComparer.OrdinalIgnoreCase.Compare(a.Name,b.Name) : b.Directory.CompareTo(a.Directory));
            TaskCompletionSource<RemoteFileEntry[]>? request;
            // Checked again because a ReadDirectory may have started or ended during parsing.
            lock(gate) {
                request=listing;
                if(request is not null && listingPath!=expected) return;
            }
            if(request is not null) request.TrySetResult(items.ToArray());
            else Directory?.Invoke(path,items.ToArray());
            return;
        }
        // A failure that matches no metadata command and carries number 0 fails a pending listing;
        // without a match, handling falls through to the transfer checks below.
        if(outerResponse.Has(3) || outerResponse.Has(4)) {
            Reader reference=outerResponse.Child(outerResponse.Has(3) ? 3 : 4);
            TaskCompletionSource<bool>? request;
            lock(gate) metadata.TryGetValue((int)reference.Number(1),out request);
            if(request is not null) {
                if(outerResponse.Has(3)) request.TrySetException(new System.IO.IOException("Не удалось выполнить действие на удалённом компьютере"));
                else request.TrySetResult(true);
                return;
            } else if(outerResponse.Has(3) && reference.Number(1)==0) {
                TaskCompletionSource<RemoteFileEntry[]>? read;
                lock(gate) read=listing;
                if(read is not null) read.TrySetException(new System.IO.IOException("Не удалось прочитать папку"));
            }
        }
        // With no job active, a failure (for example after List) is reported only through Failed.
        int active; lock(gate) active=job;
        if(active==0) {
            if(outerResponse.Has(3)) Failed?.Invoke("Не удалось открыть папку на удалённом устройстве");
            return;
        }
        if(outerResponse.Has(3)) {
            Reader failure=outerResponse.Child(3);
            // A failure naming the current job, or naming 0, ends the job.
            if((long)failure.Number(1)==active || failure.Number(1)==0)
                Fail("Удалённое устройство не смогло выполнить передачу",0);
            return;
        }
        // During an upload this is treated as a request to confirm replacing the file: without a
        // ConfirmOverwrite handler it is declined, and otherwise a kind 9 command is sent with
        // field 4 set to 0 to replace or field 3 set to 1 to decline. During a download, it is
        // accepted with field 4 set to 0 once the size matches.
        if(outerResponse.Has(5)) {
            Reader accepted=outerResponse.Child(5);
            if((long)accepted.Number(1)!=active) return;
            if(accepted.Signed(2)!=0) throw new System.IO.InvalidDataException("Номер файла");
            if(upload) {
                Func<Task<bool>>? confirm=ConfirmOverwrite;
                if(confirm is null) { confirmed?.TrySetResult(false); return; }
                _=Task.Run(async () => {
                    try {
                        bool replace=await confirm().ConfigureAwait(false);
                        if(!Current(active)) return;
                        Writer message=new Writer().Number(1,(uint)active).Signed(2,0);
                        if(replace) message.Number(4,0); else message.Number(3,1);
                        send(Action(9,message));
                        confirmed?.TrySetResult(replace);
                    } catch(Exception) {
                        if(Current(active)) Fail("Не удалось подтвердить замену файла",0);
                    }
                });
            } else {
                // The size reported by the remote must equal the listed size passed to Download;
                // otherwise the job fails and the session stays, so the list can be refreshed.
                if((long)accepted.Number(4)!=total) { Fail("Размер файла изменился. Обновите список",active); return; }
                send(Action(9,new Writer().Number(1,(uint)active).Signed(2,0).Number(4,0)));
            }
            return;
        }
        // An empty uncompressed block marks the end. Raw blocks are capped at Chunk+4096 bytes,
        // and the expanded data must still fit in Chunk and stay within total. Any
        // InvalidDataException fails the job and is then rethrown to the caller.
        if(outerResponse.Has(2) && !upload) {
            outerResponse.Unique(2,2);
            Reader chunk=outerResponse.Child(2);
            chunk.Unique(1,0);
            if((long)chunk.Number(1)!=active) return;
            try {
                foreach(int extra in new[]{2,3,4}) if(chunk.Has(extra)) chunk.Unique(extra,extra==3 ? 2 : 0);
                if(chunk.Signed(2)!=0) throw new System.IO.InvalidDataException("Номер файла");
                byte[] data=chunk.Bytes(3);
                bool compressed=chunk.Number(4)!=0,end=!compressed && data.Length==0;
                if(data.Length>Chunk+4096) throw new System.IO.InvalidDataException("Размер блока");
                if(compressed) data=NativeMedia.Expand(data,Chunk,-1);
                if(end) {
                    CompleteDownload(active);
                    return;
                }
                lock(gate) {
                    if(job!=active) return;
                    if(data.Length>Chunk || transferred+data.Length>total)
                        throw new System.IO.InvalidDataException("Превышен размер файла");
                    output!.Write(data,0,data.Length);
                    transferred+=data.Length;
                }
                NotifyProgress();
            } catch(System.IO.InvalidDataException) {
                Fail("Файл получен не полностью или содержит неверные данные",active);
                throw;
            }
        } else if(outerResponse.Has(4)) {
            outerResponse.Unique(4,2);
            Reader accepted=outerResponse.Child(4);
            accepted.Unique(1,0);
            if(accepted.Has(2)) accepted.Unique(2,0);
            if((long)accepted.Number(1)!=active || accepted.Signed(2)!=0) return;
            if(upload) acknowledged?.TrySetResult(true);
            else CompleteDownload(active);
        }
    }

    /// <summary>
    /// Completes only when every byte has arrived; otherwise it fails the job and throws to the
    /// Receive caller.
    /// </summary>
    private void CompleteDownload(int id) {
        bool complete;
        lock(gate) { if(job!=id || upload) return; complete=transferred==total; }
        if(!complete) { Fail("Файл получен не полностью",id); throw new System.IO.InvalidDataException("Файл получен не полностью"); }
        Finish(true,"",id);
    }

    /// <summary>
    /// Sends a kind 8 cancel, ignoring send errors, then calls Finish with the job's id so that a
    /// newer job is left untouched.
    /// </summary>
    public void Cancel() {
        int id; lock(gate) id=job;
        if(id==0) return;
        try { send(Action(8,new Writer().Number(1,(uint)id))); } catch { }
        Finish(false,"Передача отменена",id);
    }

    /// <summary>
    /// With expected set to 0, the current job is failed whatever its id.
    /// </summary>
    private void Fail(string message,int expected=0) {
        int id;
        lock(gate) { id=job; if(id==0 || (expected!=0 && id!=expected)) return; }
        if(id!=0) try { send(Action(8,new Writer().Number(1,(uint)id))); } catch { }
        Finish(false,message,id);
    }

    /// <summary>
    /// Central teardown; zeroing job under gate means only the first call for a job does the work,
    /// and it releases a waiting upload task. A successful download is flushed to disk and then
    /// replaces the destination, if that file is unchanged since Download, or is moved into place.
    /// Save errors turn into failure, any partial file not moved is deleted, and Finished is raised
    /// outside the lock.
    /// </summary>
    private void Finish(bool success,string error,int expected=0) {
        lock(gate) {
            if(job==0 || (expected!=0 && job!=expected)) return;
            if(success && !upload && transferred!=total) { success=false; error="Файл получен не полностью"; }
            job=0; confirmed?.TrySetResult(false); acknowledged?.TrySetResult(false);
            try {
                input?.Dispose();
                if(output is not null) { try { if(success) output.Flush(true); } finally { output.Dispose(); } }
                if(success && !upload) {
                    if(replace) {
                        var latest=new FileInfo(destination!);
                        if(!latest.Exists || latest.Length!=originalLength || latest.LastWriteTimeUtc!=originalTime)
                            throw new System.IO.IOException("Файл назначения изменился во время загрузки");
                        // No backup copy is kept of the replaced file.
                        File.Replace(partial!,destination!,null);
                    }
                    else File.Move(partial!,destination!);
                    partial=null;
                }
            } catch(Exception error2) when(error2 is System.IO.IOException || error2 is UnauthorizedAccessException) {
                success=false; error="Не удалось сохранить файл в выбранную папку";
            } finally {
                input=null; output=null;
                if(partial is not null) { try { File.Delete(partial); } catch(System.IO.IOException) { } catch(UnauthorizedAccessException) { } partial=null; }
            }
        }
        Finished?.Invoke(success,error);
    }

    /// <summary>
    /// Stops the timer, cancels any job, marks the client closed, and fails pending listing and
    /// metadata waits so that blocked callers return.
    /// </summary>
    public void Dispose() {
        expiry.Dispose();
        Cancel();
        lock(gate) {
            closed=true;
            if(listing is not null) listing.TrySetException(new System.IO.IOException("Соединение завершено"));
            foreach(TaskCompletionSource<bool> pending in metadata.Values)
                pending.TrySetException(new System.IO.IOException("Соединение завершено"));
        }
    }
}
