/*
 * Wraps a native video encoder or decoder behind a handle bound to one thread, and describes which
 * codec kinds a side can use. VideoCodec routes each native call by Kind: H264 goes to the
 * SoldeLin.Video library, and VP8 or VP9 go to SoldeLin.Vpx with the kind passed as an integer. A
 * codec is created, fed frames or packets with Input, and polled with OutputBuffer or Output,
 * which return null when nothing is ready. It is disposed on the thread that constructed it.
 * VideoCapabilities holds a set of kinds plus a preferred kind, probes the local libraries in
 * Detect, and converts the set to and from Wire fields so Select can pick a kind both sides share.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System;
using System.Threading;

namespace SoldeLin.Compatibility
{
    public sealed class VideoCodec : IDisposable
    {
        public readonly VideoKind Kind;
        private IntPtr handle;
        /// <summary>
        /// Captures the constructing thread; Check rejects calls from any other thread, so
        /// creation, use and disposal must all happen on one thread.
        /// </summary>
        private readonly int owner = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Bytes in one raw frame at 1.5 bytes per pixel, for example 320*240*3/2 = 115200;
        /// encoders require each Input to be exactly this size.
        /// </summary>
        private readonly int inputSize;
        /// <summary>
        /// Capacity of scratch. An encoder gets width*height*2 + 65536, which is 219136 for
        /// 320x240, capped at 16 MiB; a decoder gets inputSize, one raw frame.
        /// </summary>
        private readonly int outputSize;
        private readonly bool encoder;
        /// <summary>
        /// Output buffer shared across calls: OutputBuffer returns this array itself, so its bytes
        /// are valid only until the next output call, and Dispose zeroes it.
        /// </summary>
        private readonly byte[] scratch;
        [DllImport("SoldeLin.Video.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern IntPtr RuVideoCreate(int encode, int width, int height, int fps, out int error);
        [DllImport("SoldeLin.Video.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVideoInput(IntPtr codec, byte[] data, int length, long pts);
        [DllImport("SoldeLin.Video.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVideoOutput(IntPtr codec, byte[] data, int capacity, out int length, out long pts, out int flags);
        [DllImport("SoldeLin.Video.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVideoDrain(IntPtr codec);
        [DllImport("SoldeLin.Video.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVideoDestroy(IntPtr codec);
        [DllImport("SoldeLin.Vpx.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern IntPtr RuVpxCreate(int kind, int encode, int width, int height, int fps, out int error);
        [DllImport("SoldeLin.Vpx.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVpxInput(IntPtr codec, byte[] data, int length, long pts);
        [DllImport("SoldeLin.Vpx.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVpxOutput(IntPtr codec, byte[] data, int capacity, out int length, out long pts, out int flags);
        [DllImport("SoldeLin.Vpx.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVpxDrain(IntPtr codec);
        [DllImport("SoldeLin.Vpx.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVpxDestroy(IntPtr codec);
        /// <summary>
        /// The constructor tries these configured entry points first and falls back to the plain
        /// Create calls when a library does not export them.
        /// </summary>
        [DllImport("SoldeLin.Video.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern IntPtr RuVideoCreateConfigured(int encode, int width, int height, int fps, int quality, int budget, out int error);
        [DllImport("SoldeLin.Vpx.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern IntPtr RuVpxCreateConfigured(int kind, int encode, int width, int height, int fps, int quality, int budget, out int error);
        [DllImport("SoldeLin.Video.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVideoQuality(IntPtr codec, int percent);
        [DllImport("SoldeLin.Vpx.dll", CallingConvention = CallingConvention.Cdecl), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)] private static extern int RuVpxQuality(IntPtr codec, int percent);
        /// <summary>
        /// Only a live encoder accepts this; decoders and values outside 1..100 throw
        /// ArgumentException before any native call.
        /// </summary>
        public void SetQuality(int percent)
        {
            Check();
            if (!encoder || percent < 1 || percent > 100) throw new ArgumentException("Encoder quality");
            Marshal.ThrowExceptionForHR(Kind == VideoKind.H264 ? RuVideoQuality(handle, percent) : RuVpxQuality(handle, percent));
        }
        public VideoCodec(bool encode, int width, int height, int fps = 20, VideoKind kind = VideoKind.H264) : this(encode, width, height, fps, kind, 50, 0) {}
        public VideoCodec(bool encode, int width, int height, int fps, VideoKind kind, int quality, int budgetKbps)
        {
            // Budget must be 0 or 128..5000 kbps, so 64 throws while 0 passes; quality must be
            // 1..100.
            if (quality < 1 || quality > 100 || budgetKbps < 0 || budgetKbps > 5000 || budgetKbps > 0 && budgetKbps < 128) throw new ArgumentException("Video budget bounds");
            VideoCapabilities.Validate(kind);
            Kind = kind;
            // Width and height must be even and within 16x16..3840x2160, fps within 1..60, and the
            // pixel count at most 8388608; the product is widened to long before the comparison.
            if (width < 16 || height < 16 || width > 3840 || height > 2160 || (width & 1) != 0 || (height & 1) != 0 || fps < 1 || fps > 60 || (long)width * height > 8388608) throw new ArgumentException("Video bounds");
            encoder = encode;
            inputSize = checked(width * height * 3) / 2;
            outputSize = encode ? Math.Min(16777216, checked(width * height * 2 + 65536)) : inputSize;
            scratch = new byte[outputSize];
            int error;
            // On the fallback path the codec is created without quality and budget, so those two
            // arguments have no effect there.
            try { handle = kind == VideoKind.H264 ? RuVideoCreateConfigured(encode ? 1 : 0, width, height, fps, quality, budgetKbps, out error) : RuVpxCreateConfigured((int)kind, encode ? 1 : 0, width, height, fps, quality, budgetKbps, out error); }
            catch (EntryPointNotFoundException) { handle = kind == VideoKind.H264 ? RuVideoCreate(encode ? 1 : 0, width, height, fps, out error) : RuVpxCreate((int)kind, encode ? 1 : 0, width, height, fps, out error); }
            if (handle == IntPtr.Zero) Marshal.ThrowExceptionForHR(error);
        }
        /// <summary>
        /// Runs before every native call: the wrong thread gives InvalidOperationException and a
        /// zeroed handle gives ObjectDisposedException.
        /// </summary>
        private void Check()
        {
            if (owner != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Video worker thread changed");
            if (handle == IntPtr.Zero) throw new ObjectDisposedException("VideoCodec");
        }
        /// <summary>
        /// Passes the millisecond timestamp as pts. Encoders need exactly one raw frame of
        /// inputSize bytes, while decoders accept any packet of 1 byte to 16 MiB; timestamps must
        /// lie within 0..922337203685477.
        /// </summary>
        public void Input(byte[] data, long milliseconds)
        {
            Check();
            if (data == null || data.Length < 1 || data.Length > 16777216 || encoder && data.Length != inputSize || milliseconds < 0 || milliseconds > 922337203685477L) throw new ArgumentException("Video input bounds");
            int r = Kind == VideoKind.H264 ? RuVideoInput(handle, data, data.Length, milliseconds) : RuVpxInput(handle, data, data.Length, milliseconds);
            Marshal.ThrowExceptionForHR(r);
        }
        /// <summary>
        /// A native result of 1 is not a failure to ThrowExceptionForHR and means no output is
        /// ready, so the method returns null. Otherwise length must lie within 1..scratch.Length,
        /// and the caller must consume that many bytes of the returned scratch before polling
        /// again.
        /// </summary>
        public byte[] OutputBuffer(out int length, out long milliseconds, out bool keyFrame)
        {
            Check();
            int flags;
            int r = Kind == VideoKind.H264 ? RuVideoOutput(handle, scratch, scratch.Length, out length, out milliseconds, out flags) : RuVpxOutput(handle, scratch, scratch.Length, out length, out milliseconds, out flags);
            Marshal.ThrowExceptionForHR(r);
            // Bit 0 of flags marks a key frame; keyFrame is assigned even when null is returned.
            keyFrame = (flags & 1) != 0;
            if (r == 1) return null;
            if (length < 1 || length > scratch.Length) throw new InvalidOperationException("Video output bounds");
            return scratch;
        }
        // Compatibility path for callers that retain packets asynchronously. Every
        // Output call still enters the one-thread native codec boundary only.
        public byte[] Output(out long milliseconds, out bool keyFrame)
        {
            // Copies only the valid prefix of scratch into a new array, so a 5000-byte packet
            // comes back as a 5000-byte array that later output calls cannot overwrite.
            int length; var buffer = OutputBuffer(out length, out milliseconds, out keyFrame);
            if (buffer == null) return null;
            var result = new byte[length];
            Buffer.BlockCopy(buffer, 0, result, 0, length);
            return result;
        }
        public void Drain()
        {
            Check();
            Marshal.ThrowExceptionForHR(Kind == VideoKind.H264 ? RuVideoDrain(handle) : RuVpxDrain(handle));
        }
        /// <summary>
        /// A second call returns at once. The handle is zeroed only after the native destroy
        /// succeeds, so a failing destroy throws and leaves the instance live.
        /// </summary>
        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            Check();
            Marshal.ThrowExceptionForHR(Kind == VideoKind.H264 ? RuVideoDestroy(handle) : RuVpxDestroy(handle));
            handle = IntPtr.Zero;
            Array.Clear(scratch, 0, scratch.Length);
        }
    }

    /// <summary>
    /// The preferred kind is validated but need not be in the set; Advertise covers that case by
    /// writing 0.
    /// </summary>
    public sealed class VideoCapabilities
    {
        private readonly HashSet<VideoKind> supported;
        public readonly VideoKind Preferred;
        public VideoCapabilities(IEnumerable<VideoKind> kinds, VideoKind preferred = VideoKind.H264)
        {
            supported = new HashSet<VideoKind>();
            foreach (var k in kinds) { Validate(k); supported.Add(k); }
            if (supported.Count == 0) throw new ArgumentException("No video codecs available");
            Validate(preferred); Preferred = preferred;
        }
        public bool Supports(VideoKind kind) { return supported.Contains(kind); }
        /// <summary>
        /// Each call returns a new copy, in HashSet enumeration order rather than the order the
        /// kinds were given.
        /// </summary>
        public VideoKind[] Kinds { get { var result = new VideoKind[supported.Count]; supported.CopyTo(result); return result; } }
        public static VideoCapabilities H264Only() { return new VideoCapabilities(new VideoKind[] { VideoKind.H264 }); }
        public static void Validate(VideoKind kind)
        {
            if (kind != VideoKind.H264 && kind != VideoKind.Vp8 && kind != VideoKind.Vp9) throw new ArgumentException("Unknown video codec");
        }
        /// <summary>
        /// Writes field 1 for VP9, field 2 for H264 and field 5 for VP8, each with value 1 when
        /// supported. Field 4 holds the preferred kind as 2 for H264, 1 for VP9 or 4 for VP8, or 0
        /// when that kind is not in the set. For example, the set {VP8} preferring H264 writes
        /// field 5 = 1 and field 4 = 0.
        /// </summary>
        public Wire.Writer Advertise()
        {
            var value = new Wire.Writer();
            if (Supports(VideoKind.Vp9)) value.Number(1, 1);
            if (Supports(VideoKind.H264)) value.Number(2, 1);
            if (Supports(VideoKind.Vp8)) value.Number(5, 1);
            value.Number(4, Preferred == VideoKind.H264 && Supports(VideoKind.H264) ? 2u : Preferred == VideoKind.Vp9 && Supports(VideoKind.Vp9) ? 1u : Preferred == VideoKind.Vp8 && Supports(VideoKind.Vp8) ? 4u : 0u);
            return value;
        }
        /// <summary>
        /// Reverses Advertise. Each of fields 1, 2, 4 and 5 that is present goes through Unique
        /// before values are read. Any positive value in field 1, 2 or 5 adds that kind, and having
        /// none throws InvalidDataException. Field 4 maps 1 to VP9 and 4 to VP8; any other value,
        /// including the 0 or 2 that Advertise writes, maps to H264.
        /// </summary>
        public static VideoCapabilities Read(Wire.Reader capabilities)
        {
            var kinds = new List<VideoKind>();
            foreach (int field in new[] { 1, 2, 4, 5 }) if (capabilities.Has(field)) capabilities.Unique(field, 0);
            if (capabilities.Number(1) > 0) kinds.Add(VideoKind.Vp9);
            if (capabilities.Number(2) > 0) kinds.Add(VideoKind.H264);
            if (capabilities.Number(5) > 0) kinds.Add(VideoKind.Vp8);
            if (kinds.Count == 0) throw new InvalidDataException("Peer advertised no supported video codec");
            return new VideoCapabilities(kinds, capabilities.Number(4) == 1 ? VideoKind.Vp9 : capabilities.Number(4) == 4 ? VideoKind.Vp8 : VideoKind.H264);
        }
        /// <summary>
        /// The decoding side's preferred kind wins when both sets support it; otherwise the first
        /// kind shared in the order H264, VP9, VP8 is chosen. For example, encoders {H264, VP8} and
        /// decoders {VP9, VP8} preferring VP9 give VP8.
        /// </summary>
        public static VideoKind Select(VideoCapabilities encoders, VideoCapabilities decoders)
        {
            if (encoders.Supports(decoders.Preferred) && decoders.Supports(decoders.Preferred)) return decoders.Preferred;
            foreach (var kind in new[] { VideoKind.H264, VideoKind.Vp9, VideoKind.Vp8 })
                if (encoders.Supports(kind) && decoders.Supports(kind)) return kind;
            throw new InvalidDataException("No common video codec");
        }
        /// <summary>
        /// Tests each kind by opening and immediately disposing a 320x240, 20 fps codec on the
        /// calling thread. A missing library or entry point, a wrong-architecture image or an
        /// ExternalException marks that kind unavailable, and other exception types propagate. The
        /// preferred kind stays H264 even when only VP kinds are found.
        /// </summary>
        public static VideoCapabilities Detect(bool encode)
        {
            var kinds = new List<VideoKind>();
            foreach (var kind in new[] { VideoKind.H264, VideoKind.Vp9, VideoKind.Vp8 })
            {
                try { using (new VideoCodec(encode, 320, 240, 20, kind)) kinds.Add(kind); }
                catch (ExternalException) { } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { } catch (BadImageFormatException) { }
            }
            if (kinds.Count == 0) throw new InvalidOperationException("No usable video codec");
            return new VideoCapabilities(kinds);
        }
    }
}
