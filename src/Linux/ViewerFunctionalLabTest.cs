/*
 * Runs an end-to-end lab check in which a viewer connects to the local host owner's own identity.
 * It records the received video to a WebM file, sends chat and clipboard text, confirms through
 * HostIpc snapshots that the host got both, and has the host reply through IPC. The steps run in a
 * fixed order: first frame, outgoing chat and clipboard, host polling, replies, delayed refreshes,
 * disposal, then the frame count check. Any exception is printed and gives exit code 1, and a pass
 * gives 0.
 */
using SoldeLin.Compatibility;
using SoldeLin.Client;
using System.Text;
using System.Text.Json;

namespace SoldeLin.Linux;
// Real local owner, encrypted viewer stream, bidirectional chat. The
// fixture enrolls itself; no username, password, service or key appears on
// a command line.
static class ViewerFunctionalLabTest{
 internal static int Run(){
  try{
   var config=ConnectionConfig.Load();var owner=InstalledOwner.Current;
   // Every guard condition must hold, or the throw lands in the outer catch and the run returns 1.
   if(Environment.GetEnvironmentVariable("SOLDELIN_LAB")!="1"||!config.Routes.Registration.Laboratory||config.Account!=null||config.SessionReporting||!owner.IsCurrentUser)throw new InvalidOperationException("Owned loopback fixture required");
   var recordingPath=Environment.GetEnvironmentVariable("SOLDELIN_LAB_RECORDING");
   // The path must be absolute, and its file name must start with "qa151-recording-" and end in
   // ".webm".
   if(recordingPath==null||!Path.IsPathFullyQualified(recordingPath)||!Path.GetFileName(recordingPath).StartsWith("qa151-recording-",StringComparison.Ordinal)||Path.GetExtension(recordingPath)!=".webm")throw new ArgumentException("Private generated recording path required");
   Profile.RejectLink(Path.GetDirectoryName(recordingPath));
   var secretPath=Path.Combine(owner.ProfilePath,"laboratory-password.txt");
   Profile.RejectLink(secretPath);
   var mode=File.GetUnixFileMode(secretPath);
   // The credential file is refused if its Unix mode grants read access to group or others.
   if((mode&(UnixFileMode.GroupRead|UnixFileMode.OtherRead))!=0)throw new IOException("Private fixture credential required");
   var password=File.ReadAllText(secretPath).Trim();
   // The trimmed password must be 8 to 128 characters long.
   if(password.Length<8||password.Length>128)throw new IOException("Fixture credential bounds");
   using var profile=new Profile(owner.ProfilePath,true);
   using var runtime=new Runtime(owner.ProfilePath,true);
   using var first=new ManualResetEvent(false);
   using var chat=new ManualResetEvent(false);
   using var clipboard=new ManualResetEvent(false);
   // The viewer targets this runtime's own identity, and the callback hands out a fresh char array
   // of the password each time it is asked.
   using var viewer=runtime.Viewer(runtime.Identity.Id,_=>Task.FromResult(password.ToCharArray()),false,false);
   // A random GUID makes the marker unique per run, so chat or clipboard text from earlier runs
   // cannot match.
   var marker="SoldeLin-QA151-"+Guid.NewGuid().ToString("N");
   // frameGate serializes recording creation and Push on the video callback with the final Dispose
   // in the finally block.
   var frameGate=new object();SessionRecording? recording=null;Exception? failure=null;long received=0;
   viewer.EncodedVideo+=(codec,bytes,pts,key)=>{
    try{lock(frameGate){
     // Hard privacy gate for every received frame, before disk creation.
     if(!viewer.HasPermission(Permission.Recording))throw new IOException("Fixture recording permission missing");
     // The recording is created lazily on the first frame, sized to the current monitor rounded
     // down to even numbers: for example, 1366x767 becomes 1366x766.
     if(recording==null){
      var monitor=viewer.DesktopInfo.Monitors[viewer.DesktopInfo.Current];
      // A recorder error stores the failure and sets first, so the 20-second wait ends early.
      recording=new SessionRecording(recordingPath!,codec,monitor.Width&~1,monitor.Height&~1,error=>{failure=new IOException(error);first.Set();});
     }recording.Push(codec,bytes,pts,key);received++;first.Set();
    }}catch(Exception error){failure=error;first.Set();}
   };
   viewer.Chat+=text=>{if(text==marker+"-reply")chat.Set();};
   viewer.Clipboard+=packet=>{if(!packet.Compressed&&Encoding.UTF8.GetString(packet.Data)==marker+"-clipboard-reply")clipboard.Set();};
   // A viewer fault also releases the first-frame wait, so it surfaces as that wait's inner
   // exception.
   viewer.Faulted+=error=>{failure=error;first.Set();};
   viewer.Start();
   try{
   // The wait lasts up to 20 seconds; a timeout, a stored failure or zero frames all throw, with
   // the failure as the inner exception.
   if(!first.WaitOne(20000)||failure!=null||received==0)throw new IOException("Linux viewer first-frame acceptance",failure);
   if(!viewer.HasPermission(Permission.Recording))throw new IOException("Fixture recording permission missing");
   viewer.SendChat(marker);
   viewer.SendClipboard(Encoding.UTF8.GetBytes(marker+"-clipboard"));
   string? session=null;var outgoingClipboard=false;var deadline=Environment.TickCount64+5000;
   // The host snapshot is polled every 50 ms for up to 5 seconds, and the loop exits early only
   // when both the chat session and the clipboard text have been seen.
   while(Environment.TickCount64<deadline){
    var snapshot=HostIpc.Call(owner.ProfilePath,"snapshot",null);
    // The session id is taken from the host message whose Text equals the marker; later matches
    // overwrite earlier ones.
    foreach(var message in snapshot.GetProperty("messages").EnumerateArray())if(message.GetProperty("Text").GetString()==marker)session=message.GetProperty("Session").GetString();
    // The host's clipboard data arrives base64-encoded and must decode to the marker plus
    // "-clipboard".
    if(session!=null&&snapshot.TryGetProperty("clipboard",out var clipBoard)&&clipBoard.ValueKind==JsonValueKind.Object&&Encoding.UTF8.GetString(Convert.FromBase64String(clipBoard.GetProperty("data").GetString()!))==marker+"-clipboard"){outgoingClipboard=true;break;}
    Thread.Sleep(50);
   }
   if(session==null||!outgoingClipboard)throw new IOException("Linux viewer chat did not reach the host bridge");
   // The reply is sent to the session id found above, which is what lets the Chat handler see the
   // "-reply" text.
   HostIpc.Call(owner.ProfilePath,"chat",new{id=session,text=marker+"-reply"});
   HostIpc.Call(owner.ProfilePath,"clipboard",new{text=marker+"-clipboard-reply"});
   // Each reply gets up to 3 seconds of its own.
   if(!chat.WaitOne(3000)||!clipboard.WaitOne(3000))throw new IOException("Linux viewer chat/clipboard reply missing");
   // Keep the exact received H.264 decoder stream alive past its copied
   // parameter sets/IDR. Avalonia's 10 fps refresh timer reaches the
   // recorder from the UI thread: repeat the last bounded decoded frame to
   // exercise that delayed path without making the video user-visible.
   for(int i=0;i<4;i++){viewer.RefreshVideo();Thread.Sleep(1500);if(failure!=null)throw failure;}
   }finally{viewer.Dispose();viewer.WaitStopped(3000);lock(frameGate)recording?.Dispose();}
   // The frame count is checked only after the recording was disposed under the lock, and at least
   // 3 frames are required.
   if(recording==null||recording.Frames<3)throw new IOException("Actual session recording has too few frames");
   Console.WriteLine("PASS actual Linux viewer encrypted video + bidirectional chat/text clipboard + received-stream WebM; frames="+recording.Frames);
   return 0;
  }catch(Exception error){Console.Error.WriteLine("VIEWER LAB FAILED "+error);return 1;}
 }
}
