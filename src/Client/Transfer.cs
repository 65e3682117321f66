/*
 * Serves a peer's file browsing and transfers within a shared folder tree. Receive takes field 17
 * as a peer action (list, download, upload, make folder, remove, rename, confirm, cancel) and
 * field 18 as the peer's reply within a running job. Replies leave through the send callback in
 * the same envelopes. Jobs sit in a dictionary under gate, at most four at once, each locking its
 * stream with its own Gate. Cancel ends every job, and a timer cancels idle ones.
 */
using System.Threading.Channels;
using static SoldeLin.Compatibility.Wire;

namespace SoldeLin.Client;

public sealed class FileTransferServer:IDisposable {
/// <summary>
/// Largest block per download message and per upload block after expansion; also the file buffer
/// size.
/// </summary>
const int Chunk=131072;
/// <summary>
/// Cap of 2^40 bytes for one download or for an upload's summed file sizes.
/// </summary>
const long Limit=1L<<40;
readonly Dictionary<int,Job> jobs=[];
readonly Action<byte[]> send;
readonly object gate=new();
readonly SharedFiles share;
readonly bool writable;
readonly Timer expiry;
bool closed;
long rateStart;
int actions;
public event Action<long,long>? Progress;
/// <summary>
/// Expire runs on a timer thread every five seconds, alongside Receive and the download tasks.
/// </summary>
public FileTransferServer(string root,bool writable,Action<byte[]> sender){share=new SharedFiles(root);this.writable=writable;send=sender;expiry=new Timer(_=>Expire(),null,5000,5000);}
static byte[] Action(int kind,Writer fields)=>new Writer().Message(17,new Writer().Message(kind,fields)).ToArray();
static byte[] Response(int kind,Writer fields)=>new Writer().Message(18,new Writer().Message(kind,fields)).ToArray();
static int Id(Reader value){ulong id=value.Number(1);if(id>int.MaxValue)throw new InvalidDataException("File job ID");return(int)id;}
static long Size(Reader value,int field){ulong size=value.Number(field);if(size>Limit)throw new InvalidDataException("File size limit");return(long)size;}
/// <summary>
/// Zero and values at or beyond 253402300800 become DateTime.MinValue, which FinishUpload takes as
/// no timestamp to apply.
/// </summary>
static DateTime Modified(ulong value)=>value>0&&value<253402300800UL?new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(value):DateTime.MinValue;
static ulong Unix(DateTime value)=>value>new DateTime(1970,1,1)?(ulong)(value.ToUniversalTime()-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds:0UL;
void RequireWrite(){if(!writable)throw new IOException("Владелец разрешил только просмотр и загрузку файлов");}
/// <summary>
/// Allows 40 actions per Stopwatch second. The 41st throws before Receive's try block, so it
/// escapes Receive instead of becoming an error reply.
/// </summary>
void Budget(){var now=System.Diagnostics.Stopwatch.GetTimestamp();if(now-rateStart>System.Diagnostics.Stopwatch.Frequency){rateStart=now;actions=0;}if(++actions>40)throw new InvalidDataException("File action rate limit");}
public void Receive(Reader packet){
if(closed)return;
if(packet.Has(17)&&packet.Has(18))throw new InvalidDataException("Ambiguous file envelope");
if(packet.Has(17)){
Budget();
// Listing (kind 1) has no job ID, so its errors are reported against ID 0. Failures while parsing
// the command escape the try block.
var action=packet.Child(17);int kind=One(action,11);int id=kind==1?0:Id(action.Child(kind));
// Each failure is sent back as an error reply for the ID and cancels that job, which also deletes
// any partial file.
try{
switch(kind){
case 1:List(action.Child(1));break;
case 2:Download(action.Child(2));break;
case 3:Upload(action.Child(3));break;
case 4:RequireWrite();share.MakeDirectory(action.Child(4).Text(2));Done(id,0);break;
case 5:RequireWrite();Remove(action.Child(5),true);Done(id,0);break;
case 6:RequireWrite();Remove(action.Child(6),false);Done(id,0);break;
case 8:Cancel(id);break;
case 9:Confirm(action.Child(9));break;
case 10:RequireWrite();Rename(action.Child(10));Done(id,0);break;
// Kinds 7 and 11 pass One but are refused here.
default:throw new IOException("Действие недоступно");}
}catch(InvalidDataException){Error(id,"Недопустимое имя или путь");Cancel(id);}
catch(IOException){Error(id,"Не удалось выполнить действие. Проверьте разрешения и выбранную папку.");Cancel(id);}
catch(UnauthorizedAccessException){Error(id,"Нет доступа к выбранному файлу или папке");Cancel(id);}
}else if(packet.Has(18)){
var response=packet.Child(18);int kind=One(response,6);int id=Id(response.Child(kind));
try{
// Unknown IDs are dropped silently; a known job's idle window restarts.
var job=Find(id);if(job==null)return;job.Activity=DateTime.UtcNow;
// Upload replies: 5 announces a file, 2 carries blocks, 4 closes it; 3 cancels any job. Other
// combinations do nothing.
if(kind==5&&job.Upload)Digest(job,response.Child(5));
else if(kind==2&&job.Upload)Block(job,response.Child(2));
else if(kind==4&&job.Upload)FinishUpload(job,response.Child(4));
else if(kind==3)Cancel(id);
}catch(InvalidDataException){Error(id,"Недопустимое имя или путь");Cancel(id);}
catch(IOException){Error(id,"Не удалось сохранить файл");Cancel(id);}
catch(UnauthorizedAccessException){Error(id,"Нет доступа для сохранения файла");Cancel(id);}
}
}
static int One(Reader value,int maximum){
// Exactly one of fields 1..maximum may be present: {3} returns 3, while {2,5} or none throws.
int found=0;for(int i=1;i<=maximum;i++)if(value.Has(i)){if(found>0)throw new InvalidDataException("Ambiguous file command");value.Unique(i,2);found=i;}
if(found==0)throw new InvalidDataException("Empty file command");
return found;
}
void Error(int id,string text){if(!closed)send(Response(3,new Writer().Number(1,(uint)id).Text(2,text).Signed(3,0)));}
void Done(int id,int index){if(!closed)send(Response(4,new Writer().Number(1,(uint)id).Signed(2,index)));}
void List(Reader request){
// With all drives shared and an empty path, the reply lists drive roots as kind-3 entries.
if(share.AllDrives&&string.IsNullOrEmpty(request.Text(1))){
var root=new Writer().Number(1,0).Text(2,"");
foreach(string rootPath in share.Roots)root.Message(3,new Writer().Number(1,3).Text(2,rootPath.TrimEnd('\\')));
send(Response(1,root));return;
}
string folder=share.Resolve(request.Text(1),false);
if(!Directory.Exists(folder))throw new IOException();
// Each child is kind 0 (folder) or 4 (file) with name, hidden flag, size and Unix write time; more
// than 8192 entries fails the listing.
var payload=new Writer().Number(1,0).Text(2,folder);int count=0;
foreach(var item in new DirectoryInfo(folder).EnumerateFileSystemInfos()){
// Reparse points are skipped so a listing never follows a link. The ".soldelin-" prefix hides
// in-progress upload files.
if(!LinuxFileBoundary.Visible(item.FullName)||(item.Attributes&FileAttributes.ReparsePoint)!=0)continue;
if(request.Number(2)==0&&(item.Attributes&FileAttributes.Hidden)!=0)continue;
if(item.Name.StartsWith(".soldelin-",StringComparison.OrdinalIgnoreCase))continue;
try{TransferPaths.Name(item.Name);}catch(InvalidDataException){continue;}
if(++count>8192)throw new IOException();
bool dir=(item.Attributes&FileAttributes.Directory)!=0;
payload.Message(3,new Writer().Number(1,dir?0u:4u).Text(2,item.Name).Number(3,(item.Attributes&FileAttributes.Hidden)!=0?1u:0u).Number(4,(ulong)(dir?0:((FileInfo)item).Length)).Number(5,Unix(item.LastWriteTimeUtc)));
}
send(Response(1,payload));
}
Job? Find(int id){lock(gate)return jobs.TryGetValue(id,out var job)?job:null;}
/// <summary>
/// Admission fails after Dispose, with four jobs open, or with an ID already in use.
/// </summary>
void Add(Job job){lock(gate){if(closed||jobs.Count>=4||jobs.ContainsKey(job.Id))throw new IOException();jobs.Add(job.Id,job);}}
void Download(Reader value){
if(value.Number(4)!=0||value.Number(5)!=0)throw new IOException();
string file=share.Resolve(value.Text(2),false);if(Directory.Exists(file))throw new IOException("Выберите файл");
var stream=LinuxFileBoundary.OpenRead(file);var job=new Job{Id=Id(value),Upload=false,Index=0,Stream=stream,Entries=[new Entry{Path=file,Size=stream.Length,Modified=File.GetLastWriteTimeUtc(file)}]};
if(stream.Length>Limit){stream.Dispose();throw new IOException();}
// The job owns the stream only once Add succeeds, so earlier failures dispose it here.
try{Add(job);}catch{stream.Dispose();throw;}
send(Response(5,new Writer().Number(1,(uint)job.Id).Signed(2,0).Number(3,Unix(job.Entries[0].Modified)).Number(4,(ulong)stream.Length)));
Task.Run(()=>{
try{
// Proceeds only on a confirm with field 3 equal to 0. Refusal, cancel or 30 silent seconds ends
// the task, and finally removes the job.
if(!job.Confirm.Task.Wait(30000)||!job.Confirm.Task.Result)return;
byte[] b=new byte[Chunk];
while(!closed&&!job.Cancelled){
int n;lock(job.Gate){if(job.Cancelled||job.Stream==null)return;n=job.Stream.Read(b,0,b.Length);}
// The read buffer is reused, so each message gets an exact-length copy: 300000 bytes go out as
// 131072, 131072 and 37856.
if(n==0)break;byte[] c=new byte[n];Buffer.BlockCopy(b,0,c,0,n);
send(Response(2,new Writer().Number(1,(uint)job.Id).Signed(2,0).Bytes(3,c)));job.Transferred+=n;job.Activity=DateTime.UtcNow;Notify(job,job.Entries[0].Size);
}
if(!job.Cancelled&&job.Transferred==job.Entries[0].Size)Done(job.Id,0);
}catch(Exception){if(!job.Cancelled&&!closed)try{Error(job.Id,"Не удалось прочитать файл");}catch{}}
finally{Cancel(job.Id);}
});
}
void Upload(Reader value){
RequireWrite();string folder=share.Resolve(value.Text(2),false);
if(!Directory.Exists(folder))throw new IOException();
var entries=new List<Entry>();long total=0;
foreach(var item in value.Fields){
if(item.Id!=3)continue;
if(entries.Count>=8192)throw new IOException();
var entry=new Reader(item.Data);ulong kind=entry.Number(1);if(kind!=0&&kind!=4)throw new IOException();
long size=kind==0?0:Size(entry,4);total=checked(total+size);if(total>Limit)throw new IOException();
// Each field-3 entry is a folder (kind 0) or a file (kind 4) with a path under the target folder.
entries.Add(new Entry{Path=share.Relative(folder,entry.Text(2)),Size=size,Directory=kind==0,Modified=Modified(entry.Number(5))});
}
// Field 4 must index an entry, and a nonzero field 5 must equal the summed file sizes.
if(entries.Count==0||value.Number(4)>=(ulong)entries.Count||(value.Number(5)!=0&&(long)value.Number(5)!=total))throw new IOException();
var job=new Job{Id=Id(value),Upload=true,Entries=[.. entries]};Add(job);
// Folders are made at once and counted as completed, so the job ends only after every file also
// finishes.
foreach(var entry in entries)if(entry.Directory){share.MakeDirectory(entry.Path);job.Completed++;}
if(job.Completed==entries.Count){Done(job.Id,0);Cancel(job.Id);}
}
void Digest(Job job,Reader value){
int index=value.Signed(2);if(index<0||index>=job.Entries.Length||job.Entries[index].Directory||Size(value,4)!=job.Entries[index].Size||value.Number(5)==0)throw new IOException();
lock(job.Gate){
// Index is -1 between files, so a second announcement before FinishUpload is refused.
if(job.Stream!=null||job.Index>=0)throw new IOException();job.Index=index;job.Destination=share.Resolve(job.Entries[index].Path,true);share.MakeDirectory(Path.GetDirectoryName(job.Destination));
job.Existing=File.Exists(job.Destination);job.Replace=false;
// An existing file is left alone: its length and time are recorded and sent back with field 5 set,
// and a confirm action then replaces or cancels.
if(job.Existing){var current=new FileInfo(job.Destination);job.OldLength=current.Length;job.OldTime=current.LastWriteTimeUtc;send(Response(5,new Writer().Number(1,(uint)job.Id).Signed(2,index).Number(3,Unix(current.LastWriteTimeUtc)).Number(4,(ulong)current.Length).Number(5,1)));}
else{OpenPartial(job);send(Action(9,new Writer().Number(1,(uint)job.Id).Signed(2,index).Number(4,0)));}
}
}
void OpenPartial(Job job){
share.Resolve(job.Destination!,true);
var drive=new DriveInfo(Path.GetPathRoot(job.Destination)!);
// Keeps 64 MiB free: a 1 GiB file needs at least 1.0625 GiB available.
if(job.Entries[job.Index].Size>Math.Max(0,drive.AvailableFreeSpace-(64L<<20)))throw new IOException();
// The random .soldelin- name, which List hides, sits beside the destination; CreateNew never opens
// an existing file.
job.Partial=Path.Combine(Path.GetDirectoryName(job.Destination)!,".soldelin-"+Guid.NewGuid().ToString("N")+".part");
job.Stream=new FileStream(job.Partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,Chunk,FileOptions.WriteThrough);
job.Transferred=0;
}
void Confirm(Reader value){
var job=Find(Id(value));if(job==null)return;job.Activity=DateTime.UtcNow;int index=value.Signed(2);
if(!job.Upload){if(index!=0||value.Number(4)!=0)throw new IOException();job.Confirm.TrySetResult(value.Number(3)==0);return;}
lock(job.Gate){
if(index!=job.Index||!job.Existing||job.Stream!=null||value.Number(4)!=0)throw new IOException();
// Declining the replace cancels the whole upload job, not just this file.
if(value.Number(3)!=0){Cancel(job.Id);return;}
job.Replace=true;OpenPartial(job);send(Action(9,new Writer().Number(1,(uint)job.Id).Signed(2,index).Number(4,0)));
}
}
void Block(Job job,Reader value){
lock(job.Gate){
if(job.Cancelled||value.Signed(2)!=job.Index||job.Stream==null)throw new IOException();
// Raw blocks may exceed Chunk by 1024 bytes; after expansion a block must fit Chunk and not pass
// the announced size.
byte[] block=value.Bytes(3);if(block.Length>132096)throw new IOException();
if(value.Number(4)!=0)block=NativeMedia.Expand(block,Chunk,-1);
if(block.Length>Chunk||job.Transferred+block.Length>job.Entries[job.Index].Size)throw new IOException();
job.Stream.Write(block);job.Transferred+=block.Length;Notify(job,job.Entries[job.Index].Size);
}
}
void Notify(Job job,long total){var progress=Progress;if(progress!=null)progress(job.Transferred,total);}
void FinishUpload(Job job,Reader value){
lock(job.Gate){
if(value.Signed(2)!=job.Index||job.Stream==null||job.Transferred!=job.Entries[job.Index].Size)throw new IOException();
job.Stream.Flush(true);job.Stream.Dispose();job.Stream=null;share.Resolve(job.Destination!,true);
if(job.Replace){
var current=new FileInfo(job.Destination!);
// Replacing needs the destination's length and write time unchanged since the announcement;
// otherwise the error path deletes the partial file.
if(!current.Exists||current.Length!=job.OldLength||current.LastWriteTimeUtc!=job.OldTime)throw new IOException();
File.Replace(job.Partial!,job.Destination!,null);
}else File.Move(job.Partial!,job.Destination!);
// Cleared so Cancel won't delete the file now at the destination.
job.Partial=null;
var stamp=job.Entries[job.Index].Modified;if(stamp!=DateTime.MinValue)File.SetLastWriteTimeUtc(job.Destination!,stamp);
// Index -1 lets the peer announce the next file.
Done(job.Id,job.Index);job.Completed++;job.Index=-1;
if(job.Completed==job.Entries.Length)Cancel(job.Id);
}
}
void Remove(Reader value,bool directory){
string path=share.Resolve(value.Text(2),false);share.ProtectRoot(path);
if(directory)
{
if(value.Number(3)==0){Directory.Delete(path,false);return;}
var files=new List<string>();var folders=new List<string>();Collect(path,files,folders,0);
foreach(string file in files)File.Delete(share.Resolve(file,false));
// Collect lists folders before their contents, so walking backwards removes children first: a,
// a/b, a/b/c go c, b, a. Each path is resolved again before deleting.
for(int index=folders.Count-1;index>=0;index--)Directory.Delete(share.Resolve(folders[index],false),false);
}
else File.Delete(path);
}
void Collect(string path,List<string> files,List<string> folders,int depth){
// Deeper than 32 levels or over 8192 paths fails before anything is deleted.
if(depth>32||files.Count+folders.Count>8192)throw new IOException();
path=share.Resolve(path,false);
folders.Add(path);
foreach(string item in Directory.EnumerateFileSystemEntries(path)){
string checkedPath=share.Resolve(item,false);
if(Directory.Exists(checkedPath))Collect(checkedPath,files,folders,depth+1);
else files.Add(checkedPath);
if(files.Count+folders.Count>8192)throw new IOException();
}
}
void Rename(Reader value){
string path=share.Resolve(value.Text(2),false);share.ProtectRoot(path);
string name=TransferPaths.Name(value.Text(3));
string target=share.Relative(Path.GetDirectoryName(path)!,name);
if(File.Exists(target)||Directory.Exists(target))throw new IOException();
if(Directory.Exists(path))Directory.Move(path,target);else File.Move(path,target);
}
public void Cancel(int id){
Job? job;
// Only the caller that removes the job continues, so repeated cancels do nothing.
lock(gate)if(!jobs.Remove(id,out job))return;
lock(job.Gate){
job.Cancelled=true;job.Confirm.TrySetResult(false);
if(job.Stream!=null){job.Stream.Dispose();job.Stream=null;}
if(job.Partial!=null){try{File.Delete(job.Partial);}catch(IOException){}catch(UnauthorizedAccessException){}job.Partial=null;}
}
}
/// <summary>
/// Cancels jobs idle over 90 seconds, working on a snapshot taken under gate.
/// </summary>
void Expire(){Job[] items;lock(gate)items=[.. jobs.Values];foreach(var job in items)if(DateTime.UtcNow-job.Activity>TimeSpan.FromSeconds(90))Cancel(job.Id);}
public void Dispose(){
Job[] items;lock(gate){if(closed)return;closed=true;items=[.. jobs.Values];}
expiry.Dispose();foreach(var job in items)Cancel(job.Id);
}
sealed class Entry {public string Path=null!;public long Size;public bool Directory;public DateTime Modified;}
/// <summary>
/// Index is -1 while an upload has no file in progress; Gate guards Stream, Partial and per-file
/// state.
/// </summary>
sealed class Job {public int Id,Completed;public bool Upload,Cancelled,Existing,Replace;public long Transferred,OldLength;public DateTime OldTime;public Entry[] Entries=null!;public string? Destination,Partial;public FileStream? Stream;public int Index=-1;public DateTime Activity=DateTime.UtcNow;public readonly object Gate=new();public readonly TaskCompletionSource<bool> Confirm=new();}
}
