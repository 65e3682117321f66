/*
 * Mirrors a host service's state into a Runtime by calling it over HostIpc. The constructor
 * applies one snapshot synchronously, and Start launches two background threads: one refreshes the
 * snapshot every 250 ms, the other pulls file-clipboard packets. Apply turns each snapshot into
 * approval prompts, HostPeer objects, chat messages and clipboard updates. The gate lock guards
 * the prompted and peers dictionaries, which these threads and the approval tasks share. HostPeer
 * sends a peer's outgoing actions back through Call.
 */
using System.Text.Json;
using System.Net.Sockets;
using SoldeLin.Compatibility;
namespace SoldeLin.Linux;
internal sealed class HostBridgeClient:IDisposable
{
    private readonly Runtime runtime;private readonly string profile;private readonly ManualResetEvent stopping=new(false);private readonly object gate=new();
    private readonly Dictionary<string,CancellationTokenSource> prompted=new();private readonly Dictionary<string,HostPeer> peers=new();private readonly Thread worker,fileWorker;private volatile bool closed;private long clipboardSequence,messageSequence;
    internal static bool Configured=>InstalledOwner.Current.IsCurrentUser;
    /// <summary>
    /// A failing first snapshot throws from the constructor, and the threads are only created here;
    /// Start must be called to run them.
    /// </summary>
    internal HostBridgeClient(Runtime runtime,string profile){this.runtime=runtime;this.profile=profile;Apply(Call("snapshot"));worker=new Thread(Poll){IsBackground=true,Name="SoldeLin host status"};fileWorker=new Thread(PollFiles){IsBackground=true,Name="SoldeLin file clipboard IPC"};}
    internal JsonElement Call(string action,object? data=null)
    {
        // After Dispose every call throws ObjectDisposedException, which both polling loops catch.
        if(closed)throw new ObjectDisposedException(nameof(HostBridgeClient));
        return HostIpc.Call(profile,action,data);
    }
    internal void Refresh(){Apply(Call("snapshot"));}
    internal void Start(){worker.Start();fileWorker.Start();}
    private void PollFiles(){
        // Each packet must hold 1 to 196608 bytes, or the rest of the batch is dropped. A packet
        // can arrive before the status thread has created its peer, so the loop waits up to about
        // one second (10 × 100 ms) before dropping it. On a listed error it waits 500 ms and exits
        // if stopping is set.
        while(!closed){try{var pull=Call("file-clipboard-pull");foreach(var packet in pull.GetProperty("packets").EnumerateArray()){string session=HostIpc.Text(packet,"Session",32);byte[] data=Convert.FromBase64String(HostIpc.Text(packet,"Data",256*1024));if(data.Length<1||data.Length>196608)throw new InvalidDataException("Local file clipboard bounds");HostPeer? peer=null;for(int n=0;n<10&&!closed;n++){lock(gate)peers.TryGetValue(session,out peer);if(peer is not null||stopping.WaitOne(100))break;}peer?.FilePacket(data);}}catch(Exception ex) when(ex is IOException or InvalidDataException or SocketException or JsonException or ObjectDisposedException or FormatException or KeyNotFoundException){if(stopping.WaitOne(500))break;}}
    }
    private void Poll(){
        // WaitOne returns true once Dispose sets stopping, which ends the loop.
        while(!stopping.WaitOne(250)){
            // On failure it reports the service as unavailable, unless closing, and backs off an
            // extra second.
            try{Refresh();}
            catch(Exception ex) when(ex is IOException or InvalidDataException or SocketException or JsonException or ObjectDisposedException or FormatException or KeyNotFoundException or System.Security.Cryptography.CryptographicException){if(!closed)runtime.ServiceUnavailable();stopping.WaitOne(1000);}
        }
    }
    private void Apply(JsonElement value)
    {
        if(closed)return;
        runtime.ApplyServiceSnapshot(value);
        var requests=new HashSet<string>();
        if(value.TryGetProperty("pending",out var pending))foreach(var request in pending.EnumerateArray()){
            // Without any approval callback, pending requests are skipped and their IDs are not
            // recorded.
            if(runtime.ApproveWithCancellation is null&&runtime.Approve is null)continue;
            string id=HostIpc.Text(request,"id",32),label=HostIpc.Text(request,"label",256);bool files=HostIpc.Flag(request,"files");requests.Add(id);
            CancellationTokenSource cancellation;
            // At most 32 prompts are open at once, and an ID already being prompted is not
            // prompted again. Its ID is still in requests, so it is not cancelled below.
            lock(gate){if(prompted.Count>=32||prompted.ContainsKey(id))continue;prompted.Add(id,cancellation=new CancellationTokenSource());}
            _=Task.Run(async()=>{
                AccessDecision? decision=null;
                try{
                    if(!closed&&runtime.ApproveWithCancellation is not null)decision=await runtime.ApproveWithCancellation(label,files,cancellation.Token);
                    else if(!closed&&runtime.Approve is not null)decision=await runtime.Approve(label,files);
                    // A null decision becomes a full denial with every permission false.
                    if(closed)return;decision??=new AccessDecision(false,false,false,false,false,false,null,false,null);
                    Call("approve",new{id,view=decision.View,control=decision.Control,audio=decision.Audio,clipboard=decision.Clipboard,recording=decision.Recording,files=decision.Files,writeFiles=decision.WriteFiles});
                }catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or SocketException or OperationCanceledException){return;}
                finally{lock(gate)prompted.Remove(id);cancellation.Dispose();}
            });
        }
        // A prompt whose request has left the pending list is cancelled; if the snapshot has no
        // pending list, all open prompts are cancelled.
        lock(gate)foreach(var entry in prompted)if(!requests.Contains(entry.Key))entry.Value.Cancel();
        if(value.TryGetProperty("peers",out var peerRows))lock(gate){
            // A peer is created and announced through PeerOpened only the first time its ID
            // appears. Its permission flags are refreshed on every snapshot, and annotations only
            // when non-empty.
            var live=new HashSet<string>();foreach(var row in peerRows.EnumerateArray()){string id=HostIpc.Text(row,"id",32);live.Add(id);bool created=!peers.TryGetValue(id,out var peer);if(created)peers.Add(id,peer=new HostPeer(this,id));peer!.IsActive=true;peer.ClipboardAllowed=HostIpc.Flag(row,"clipboard");peer.FilesAllowed=HostIpc.Flag(row,"clipboardFiles");string annotation=HostIpc.Text(row,"annotation",256);if(annotation.Length>0)peer.Annotation(AnnotationSnapshot.Parse(Convert.FromBase64String(annotation)));if(created)runtime.PeerOpened?.Invoke(peer);}
            // Peers missing from a snapshot's list are ended and dropped. A snapshot without a
            // peers list leaves them untouched.
            foreach(var entry in peers.ToArray())if(!live.Contains(entry.Key)){entry.Value.End();peers.Remove(entry.Key);}
        }
        // Sequences at or below the last one seen are skipped, so repeated snapshots do not
        // redeliver messages. For example, with last sequence 5 and rows 4, 5, 6, only 6 is
        // delivered.
        if(value.TryGetProperty("messages",out var messages))foreach(var row in messages.EnumerateArray()){long sequence=row.GetProperty("Sequence").GetInt64();if(sequence<=messageSequence)continue;messageSequence=sequence;string session=HostIpc.Text(row,"Session",32),text=HostIpc.Text(row,"Text",4096);if(peers.TryGetValue(session,out var peer))runtime.Chat?.Invoke(peer,text);}
        if(value.TryGetProperty("clipboardSequence",out var clipboard) && clipboard.GetInt64()>clipboardSequence){
            // The sequence advances before the payload is decoded, so a malformed item is not
            // retried on later snapshots.
            clipboardSequence=clipboard.GetInt64();
            if(value.TryGetProperty("clipboard",out var item) && item.ValueKind==JsonValueKind.Object) {
                byte[] data=Convert.FromBase64String(HostIpc.Text(item,"data",1400000));
                if(data.Length>1048576) throw new InvalidDataException("Local clipboard size");
                // Encodes the compressed flag as field 1 and the data as field 2, then reads them
                // back to build the ClipboardPacket.
                runtime.Clipboard?.Invoke(new Compatibility.ClipboardPacket(new Compatibility.Wire.Reader(new Compatibility.Wire.Writer().Number(1,HostIpc.Flag(item,"compressed")?1u:0u).Bytes(2,data).ToArray())));
            }
        }
    }
    public void Dispose()
    {
        // closed is set first so running Apply calls and approval tasks return instead of calling
        // the host.
        closed=true;stopping.Set();lock(gate)foreach(var entry in prompted.Values)entry.Cancel();
        // Each thread gets up to 1500 ms to finish before the peers are ended regardless.
        if(worker.IsAlive)worker.Join(1500);if(fileWorker.IsAlive)fileWorker.Join(1500);lock(gate){foreach(var peer in peers.Values)peer.End();peers.Clear();}
    }
    private sealed class HostPeer:IIncomingPeer,IDisposable,IAnnotationPeer,IFileClipboardPeer
    {
        private readonly HostBridgeClient bridge;private readonly string id;private readonly PendingClipboardPackets filePackets=new();
        internal bool IsActive,ClipboardAllowed,FilesAllowed;
        internal HostPeer(HostBridgeClient bridge,string id){this.bridge=bridge;this.id=id;}
        public bool Active=>IsActive;
        public bool ClipboardEnabled=>IsActive&&ClipboardAllowed;
        public event Action<Compatibility.ClipboardPacket>? Clipboard;
        public event Action<string>? Chat;
        public event Action<string>? Ended;
        private AnnotationSnapshot annotation=new(1,null,0,0,0);
        public AnnotationSnapshot AnnotationState=>annotation;
        public event Action? AnnotationChanged;
        /// <summary>
        /// Listeners are notified only when the revision changes.
        /// </summary>
        internal void Annotation(AnnotationSnapshot value){bool changed=annotation.Revision!=value.Revision;annotation=value;if(changed)AnnotationChanged?.Invoke();}
        public bool FileClipboardEnabled=>ClipboardEnabled&&FilesAllowed;
        public event Action<byte[]>? FileClipboard
        {
            // Subscribing while file clipboard is disabled first discards any queued packets.
            add{if(!FileClipboardEnabled)filePackets.Clear();filePackets.Subscribe(value);}
            remove=>filePackets.Unsubscribe(value);
        }
        /// <summary>
        /// Packets that arrive while file clipboard is disabled clear the queue instead of being
        /// delivered.
        /// </summary>
        internal void FilePacket(byte[] value){if(FileClipboardEnabled)filePackets.Send(value);else filePackets.Clear();}
        /// <summary>
        /// Uses the same 1 to 196608 byte bound that PollFiles applies to incoming packets.
        /// </summary>
        public void SendFileClipboard(byte[] bytes){if(!FileClipboardEnabled||bytes is null||bytes.Length<1||bytes.Length>196608)throw new IOException("Буфер файлов недоступен.");bridge.Call("peer-file-clipboard",new{id,data=Convert.ToBase64String(bytes)});}
        /// <summary>
        /// Disabled or oversized sends are ignored silently. The UTF-8 decoder is strict and throws
        /// on invalid bytes.
        /// </summary>
        public void SendClipboard(byte[] bytes){if(!ClipboardEnabled||bytes is null||bytes.Length>1048576)return;bridge.Call("peer-clipboard",new{id,text=new System.Text.UTF8Encoding(false,true).GetString(bytes)});}
        public void SendChat(string text){if(!Active)throw new IOException("Соединение завершено.");bridge.Call("chat",new{id,text});}
        internal void End(){if(!IsActive)return;IsActive=false;filePackets.Clear();Ended?.Invoke("Соединение завершено");}
        /// <summary>
        /// The host is told to end the session only while the peer is still active; the local end
        /// runs either way.
        /// </summary>
        public void Dispose(){if(Active)bridge.Call("peer-end",new{id});End();}
    }
}
