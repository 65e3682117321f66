/*
 * Writes VP8 or VP9 frames to a new WebM file on a background thread. The constructor validates
 * the format, creates the file and writes the header and track description synchronously. Push
 * bounds each frame and enqueues it from the caller's thread, and Write drains the queue, grouping
 * blocks into clusters. Pending bytes, the closed flag and the frame count are shared between the
 * two threads, and Fail or Dispose stop further input.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using SoldeLin.Compatibility;
namespace SoldeLin.Linux;
// Native client-side WebM writer: the remote has no network path and the local user keeps one ordinary file.
internal sealed class SessionRecording:IDisposable
{
	/// <summary>
	/// Key marks a frame the writer may start from; Pts is in the same units as the cluster times
	/// and block offsets derived from it.
	/// </summary>
	private struct Sample{internal byte[] Data;internal ulong Pts;internal bool Key;}
	/// <summary>
	/// The queue holds at most 24 frames, and TryAdd never blocks, so a full queue ends the
	/// recording instead of stalling the caller.
	/// </summary>
	private readonly BlockingCollection<Sample>queue=new(24);private readonly FileStream output;private readonly Thread writer;
	/// <summary>
	/// pending counts bytes that have been pushed but not yet taken by the writer, capped at 8 MiB.
	/// </summary>
	private readonly Action<string>? failed;private readonly VideoKind kind;private readonly string path;private long pending;
	private volatile bool closed;private long frames;
	internal SessionRecording(string path,VideoKind kind,int width,int height,Action<string>? failed)
	{
		if((kind!=VideoKind.Vp8&&kind!=VideoKind.Vp9)||width<16||height<16||width>16384||height>16384)throw new ArgumentException("Recording format");
		this.path=Path.GetFullPath(path);this.kind=kind;this.failed=failed;
		// CreateNew makes an existing file an error instead of overwriting it, and the file is
		// created with owner read and write permission only.
		output=new FileStream(this.path,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.Read,
			UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite});
		try
		{
			Element(output,0x1A45DFA3,Join(Number(0x4286,1),Number(0x42F7,1),Number(0x42F2,4),
			Number(0x42F3,8),Text(0x4282,"webm"),Number(0x4287,2),Number(0x4285,2)));
			// This container is written with an unknown size so frames can be appended without
			// seeking back to patch a length.
			Id(output,0x18538067);UnknownSize(output);
			Element(output,0x1549A966,Join(Number(0x2AD7B1,1_000_000),Text(0x4D80,"SoldeLin"),Text(0x5741,"SoldeLin")));
			byte[] geometry=Join(Number(0xB0,(ulong)width),Number(0xBA,(ulong)height));
			Element(output,0x1654AE6B,Wrap(0xAE,Join(Number(0xD7,1),Number(0x73C5,1),Number(0x83,1),Number(0x9C,0),
			Text(0x86,kind==VideoKind.Vp8?"V_VP8":"V_VP9"),Wrap(0xE0,geometry))));
		}
		catch{output.Dispose();File.Delete(this.path);throw;}
		// The writer starts only after the header is complete, so all frame data follows it.
		writer=new(Write){IsBackground=true,Name="SoldeLin session recording"};writer.Start();
	}
	internal void Push(VideoKind codec,byte[] bytes,ulong pts,bool key)
	{
		if(closed)return;if(codec!=kind){Fail("Запись остановлена: изменился формат изображения.");return;}
		// Byte and count bounds apply before retaining managed memory.
		if(bytes==null||bytes.Length<1||bytes.Length>(4<<20)){Fail("Запись остановлена: некорректное изображение.");return;}
		// Bytes are reserved before enqueueing; if the total would exceed 8 MiB, the reservation
		// is undone and recording stops.
		if(Interlocked.Add(ref pending,bytes.Length)>(8<<20)){
			Interlocked.Add(ref pending,-bytes.Length);Fail("Диск не успевает сохранять запись. Запись остановлена.");return;}
		// TryAdd returns false on a full queue and throws once adding is completed; both paths
		// undo the reservation, and a failure is reported only while the recording is still open.
		try{if(queue.TryAdd(new Sample{Data=bytes,Pts=pts,Key=key}))return;}
		catch(InvalidOperationException){}
		Interlocked.Add(ref pending,-bytes.Length);if(!closed)Fail("Диск не успевает сохранять запись. Запись остановлена.");
	}
	/// <summary>
	/// Only the first call on an open recording has any effect: it closes input and invokes the
	/// callback on whichever thread detected the failure; after Dispose it stays silent.
	/// </summary>
	private void Fail(string message)
	{
		if(closed)return;closed=true;queue.CompleteAdding();failed?.Invoke(message);
	}
	private void Write()
	{
		bool started=false;ulong baseTime=0,last=0,cluster=0;
		try
		{
			foreach(Sample frame in queue.GetConsumingEnumerable()){
				Interlocked.Add(ref pending,-frame.Data.Length);
				// Frames before the first key frame are discarded, and that key frame's Pts
				// becomes time zero.
				if(!started){if(!frame.Key)continue;started=true;baseTime=frame.Pts;}
				// A timestamp before the base clamps to 0, and a backward step clamps to the
				// previous value, so block times never decrease.
				ulong relative=frame.Pts>=baseTime?frame.Pts-baseTime:0;if(relative<last)relative=last;
				if(relative>86_400_000)throw new InvalidDataException("Recording timestamp bounds");
				// A new cluster opens on the first written frame, or when the offset from the
				// current cluster would pass 30,000, which keeps every block offset within a
				// signed 16-bit value; e.g. with a cluster at 0, a frame at 30,001 opens a cluster
				// at 30,001 with offset 0.
				if(frames==0||relative-cluster>30_000){
					cluster=relative;Id(output,0x1F43B675);UnknownSize(output);output.Write(Number(0xE7,cluster));}
				last=relative;short block=(short)(relative-cluster);
				// Each block is a fixed first byte, the big-endian 16-bit offset, a flags byte
				// with 0x80 for key frames, then the frame bytes.
				byte[] data=new byte[4+frame.Data.Length];data[0]=0x81;data[1]=(byte)(block>>8);data[2]=(byte)block;
				data[3]=(byte)(frame.Key?0x80:0);Buffer.BlockCopy(frame.Data,0,data,4,frame.Data.Length);
				Element(output,0xA3,data);frames++;
			}
			output.Flush(true);
		}
		catch(Exception exception)when(exception is IOException or InvalidDataException or UnauthorizedAccessException)
		{Fail("Не удалось сохранить запись. Проверьте свободное место на диске.");}
		finally
		{
			output.Dispose();
			// A file with no written frames is removed, and errors while deleting it are ignored.
			if(frames==0)try{File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}
		}
	}
	internal long Frames=>Interlocked.Read(ref frames);
	/// <summary>
	/// The queue is disposed only if the writer ends within 5 seconds, because a running writer
	/// still enumerates it.
	/// </summary>
	public void Dispose(){closed=true;queue.CompleteAdding();if(writer.Join(5000)){queue.Dispose();}}
	private static byte[]Join(params byte[][]values){using MemoryStream stream=new();foreach(byte[]value in values)stream.Write(value,0,value.Length);return stream.ToArray();}
	private static byte[]Wrap(uint id,byte[]data){using MemoryStream stream=new();Element(stream,id,data);return stream.ToArray();}
	private static byte[]Text(uint id,string text)=>Wrap(id,Encoding.UTF8.GetBytes(text));
	/// <summary>
	/// Encodes the value in the fewest big-endian bytes, at least one; e.g. 1,000,000 is 0x0F4240,
	/// three bytes.
	/// </summary>
	private static byte[]Number(uint id,ulong number){int size=1;while(size<8&&number>>(size*8)!=0)size++;byte[]bytes=new byte[size];for(int index=0;index<size;index++)bytes[size-index-1]=(byte)(number>>(index*8));return Wrap(id,bytes);}
	/// <summary>
	/// IDs are written as given, in one to four bytes chosen by magnitude, with no length marker
	/// added.
	/// </summary>
	private static void Id(Stream stream,uint id){int size=id>0xFFFFFF?4:id>0xFFFF?3:id>0xFF?2:1;for(int index=size-1;index>=0;index--)stream.WriteByte((byte)(id>>(index*8)));}
	/// <summary>
	/// One marker byte and seven 0xFF bytes form an eight-byte size with every value bit set, the
	/// EBML unknown size.
	/// </summary>
	private static void UnknownSize(Stream stream){stream.WriteByte(0x01);for(int index=0;index<7;index++)stream.WriteByte(0xFF);}
	private static void Element(Stream stream,uint id,byte[]bytes)
	{
		// The size is a variable-length integer whose width grows until the value is below
		// 2^(7·width)−1, keeping the all-ones value free; e.g. 100 fits in one byte as 0xE4, while
		// 200 needs two bytes, 0x40 0xC8.
		Id(stream,id);ulong size=(ulong)bytes.Length;int width=1;while(width<8&&size>=((1UL<<(width*7))-1))width++;
		ulong mark=size|(1UL<<(width*7));for(int index=width-1;index>=0;index--)stream.WriteByte((byte)(mark>>(index*8)));
		stream.Write(bytes,0,bytes.Length);
	}
}
