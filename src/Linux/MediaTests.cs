/*
 * Round-trips audio and video through the Linux codecs and reports each result through the check
 * callback instead of throwing. Eight 20 ms stereo frames of a 440 Hz tone go through an Opus
 * encoder and decoder pair. Then, for VP8 and for VP9, five flat gray frames go through the video
 * encoder into a session recording, and the file's header is checked once the recording is
 * disposed.
 */
using System;
using System.IO;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

internal static class MediaTests
{
    internal static void Run(string root, Action<bool, string> check)
    {
        using (var encoder = new LinuxSoundCodec(true, 48000, 2))
        using (var decoder = new LinuxSoundCodec(false, 48000, 2))
        {
            // The energy and count cover only frames 2 to 7. Frames 0 and 1 count toward the
            // length check alone.
            double energy = 0;
            int count = 0;
            var pcm = new float[960 * 2];
            for (int frame = 0; frame < 8; ++frame)
            {
                for (int i = 0; i < 960; ++i)
                    pcm[2 * i] = pcm[2 * i + 1] = (float)(.2 * Math.Sin(Math.Tau * 440 * (frame * 960 + i) / 48000.0));
                var packet = encoder.Encode(pcm, 960);
                var playback = decoder.Decode(packet);
                check(playback!.Length == 1920,
                    "Opus 48-kHz stereo frame " + frame + " decodes at the Windows wire size");
                if (frame > 1) foreach (var s in playback) { energy += (double)s * s; ++count; }
            }
            // On a 16-bit playback scale, a 0.2-amplitude sine has an RMS near 0.2×32767/√2 ≈
            // 4634, which falls inside this window.
            check(Math.Sqrt(energy / count) is > 2500 and < 6500,
                "Opus audio round trip preserves the generated playback signal");
        }
        foreach (var video in new[] { VideoKind.Vp8, VideoKind.Vp9 })
        {
            var recordingPath = Path.Combine(root, "session-" + video + ".webm");
            // This is an NV12 layout: 230400 luma bytes set to 96, followed by 115200 interleaved
            // chroma bytes set to 128, for 345600 bytes in all.
            var frame = new byte[640 * 360 * 3 / 2];
            Array.Fill(frame, (byte)96, 0, 640 * 360);
            Array.Fill(frame, (byte)128, 640 * 360, (640 * 360) / 2);
            int packets = 0;
            string? error = null;
            using (var recording = new SessionRecording(recordingPath, video, 640, 360, value => error = value))
            using (var video_codec = new VideoCodec(true, 640, 360, 20, video, 35, 500))
            {
                for (int frame_index = 0; frame_index < 5; ++frame_index)
                {
                    video_codec.Input(frame, frame_index * 50);
                    // Output is drained until it returns null, because a single Input call may
                    // yield zero packets or several.
                    while (video_codec.Output(out var pts, out var intra) is { } good)
                    {
                        ++packets;
                        recording.Push(video, good, (ulong)pts, intra);
                    }
                }
            }
            // The file is read only after the using block has disposed the recording, and it must
            // begin with the four EBML magic bytes.
            var bytes = File.ReadAllBytes(recordingPath);
            check(error is null && packets > 0 && bytes.Length > 100 &&
                  bytes.AsSpan(0, 4).SequenceEqual(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }),
                  video + " recording creates a real EBML/WebM file from encoded video");
        }
    }
}
