/*
 * Plays encoded audio packets through the pacat command. Callers hand packets to Push, and a
 * background thread decodes each one with LinuxSoundCodec and writes 16-bit little-endian PCM to
 * the process's standard input. The bounded queue is the state the two sides share, and Dispose
 * closes it, stops the process and waits for the thread.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
namespace SoldeLin.Linux;
internal sealed class AudioOutput : IDisposable {
 private readonly int rate,channels;
 private readonly Action<string> failed;
 private readonly BlockingCollection<byte[]> packets=new(8);
 private readonly Process process;
 private readonly Thread worker;
 private volatile bool closed;
 internal AudioOutput(int rate,int channels,Action<string> failed){
  if(rate is not (8000 or 12000 or 16000 or 24000 or 48000)|| channels is not (1 or 2))throw new ArgumentException("Audio format");
  this.rate=rate;this.channels=channels;this.failed=failed;
  process=AudioProcess.Start("/usr/bin/pacat",["--playback","--raw","--format=s16le","--rate="+rate,"--channels="+channels,"--latency-msec=80"]);
  worker=new Thread(Play){IsBackground=true,Name="SoldeLin audio playback"};worker.Start();
 }
 internal void Push(byte[] packet){
  if(closed||packet==null||packet.Length<1||packet.Length>65536)return;
  // When the queue is full, the oldest packet is dropped so playback stays close to live. After
  // CompleteAdding, adding throws InvalidOperationException, which is ignored here.
  try{if(!packets.TryAdd(packet)){packets.TryTake(out var _);packets.TryAdd(packet);}}catch(InvalidOperationException){}
 }
 private void Play(){
  try{
   using var codec=new LinuxSoundCodec(false,rate,channels);
   foreach(var encoded in packets.GetConsumingEnumerable()){
    if(closed)break;
    // Two bytes per decoded element match s16le, so 960 elements become 1920 bytes.
    var pcm=codec.Decode(encoded);var bytes=new byte[pcm.Length*2];
    Buffer.BlockCopy(pcm,0,bytes,0,bytes.Length);
    process.StandardInput.BaseStream.Write(bytes);process.StandardInput.BaseStream.Flush();
   }
  }catch(Exception error) when(error is IOException or InvalidDataException or InvalidOperationException or Win32Exception or DllNotFoundException or EntryPointNotFoundException){if(!closed)failed?.Invoke("Звук недоступен. Проверьте звуковое устройство.");}
 }
 /// <summary>
 /// The queue is disposed only if the thread ends within two seconds, so Play never enumerates a
 /// disposed collection.
 /// </summary>
 public void Dispose(){if(closed)return;closed=true;packets.CompleteAdding();AudioProcess.Stop(process);if(worker.Join(2000))packets.Dispose();}
}
