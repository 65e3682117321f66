/*
 * Captures whatever the default output device is playing and turns it into encoded packets. The
 * constructor asks pactl for the default sink and starts parec on that sink's monitor. A
 * background thread reads 20 ms blocks of float samples, encodes them with LinuxSoundCodec and
 * queues them. Read hands the packets to the caller and turns a recorded capture failure into an
 * exception.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
namespace SoldeLin.Linux;
internal sealed class OutputAudioSource : IDisposable {
 private readonly BlockingCollection<byte[]> packets=new(3);
 private readonly Thread worker;
 private readonly Process process;
 private volatile bool closed;
 private Exception failure;
 internal static bool Available=>File.Exists("/usr/bin/parec")&&File.Exists("/usr/bin/pactl");
 internal OutputAudioSource(){
  string sink;
  using(var pactl=AudioProcess.Start("/usr/bin/pactl",["get-default-sink"])){
   // The output is read asynchronously before waiting, so a full pipe cannot keep pactl from
   // exiting.
   var output=pactl.StandardOutput.ReadToEndAsync();
   if(!pactl.WaitForExit(3000)){
    try{pactl.Kill(true);}catch(InvalidOperationException){}
    throw new IOException("Звуковой сервер не отвечает.");
   }
   sink=output.GetAwaiter().GetResult().Trim();
   if(pactl.ExitCode!=0||sink.Length<1||sink.Length>255||sink.IndexOfAny(['\r','\n','\0'])>=0)throw new IOException("Выходное звуковое устройство недоступно.");
  }
  process=AudioProcess.Start("/usr/bin/parec",["--raw","--device="+sink+".monitor","--format=float32le","--rate=48000","--channels=2","--latency-msec=40"]);
  worker=new Thread(Capture){IsBackground=true,Name="SoldeLin output audio"};worker.Start();
 }
 private void Capture(){
  try{
   using var codec=new LinuxSoundCodec(true,48000,2);
   // 7680 bytes hold 1920 four-byte floats, which is 960 stereo frames, or 20 ms at 48000 Hz.
   var pcm=new byte[7680];var samples=new float[1920];var stream=process.StandardOutput.BaseStream;
   while(!closed){
    for(var offset=0;offset<pcm.Length;){
     var read=stream.Read(pcm,offset,pcm.Length-offset);
     if(read==0)throw new EndOfStreamException("Передача звука завершена.");
     offset+=read;
    }
    Buffer.BlockCopy(pcm,0,samples,0,pcm.Length);
    var packet=codec.Encode(samples,960);
    // Only the three newest packets are kept; when the queue is full, the oldest is dropped.
    if(!packets.TryAdd(packet)){packets.TryTake(out var _);packets.TryAdd(packet);}
   }
  }catch(Exception error) when(error is IOException or InvalidDataException or InvalidOperationException or Win32Exception or DllNotFoundException or EntryPointNotFoundException){
   if(!closed)failure=error;
  }finally{packets.CompleteAdding();}
 }
 /// <summary>
 /// Waits up to 100 ms. If no packet comes and capture has failed, this throws an IOException;
 /// otherwise null means there is no packet yet.
 /// </summary>
 internal byte[] Read(){if(packets.TryTake(out var packet,100))return packet;if(failure!=null)throw new IOException("Передача звука недоступна.",failure);return null;}
 public void Dispose(){if(closed)return;closed=true;AudioProcess.Stop(process);if(worker.Join(2000))packets.Dispose();}
}
