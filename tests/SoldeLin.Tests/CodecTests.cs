/*
 * Encodes a synthetic frame with each video kind and decodes it back through the program's codec
 * wrappers, checking key frames, timestamps, image size and average luma error. The video test
 * feeds four frames through one encoder and one decoder. Every encoder packet goes straight into
 * the decoder, so each decoded image can be matched to the timestamp of the packet that produced
 * it. The other two tests check that capability detection reports three kinds, and that a stereo
 * sine tone keeps its loudness through encode and decode.
 */
using SoldeLin.Compatibility;
using SoldeLin.Linux;
using Xunit;

namespace SoldeLin.Tests;

/// <summary>Video (SoldeLin.Vpx / SoldeLin.Video) and Opus round trips through the program's own wrappers.</summary>
public class CodecTests
{
    [Theory]
    [InlineData(VideoKind.Vp8)]
    [InlineData(VideoKind.Vp9)]
    [InlineData(VideoKind.H264)]
    public void VideoRoundTripKeepsImageAndAppliesQuality(VideoKind kind)
    {
        const int w = 320, h = 240;
        // A luma plane of w*h bytes followed by w*h/2 chroma bytes; for 320x240 that is 76800 +
        // 38400 = 115200 bytes.
        var frame = new byte[w * h * 3 / 2];
        // Horizontal luma ramp that is the same on every row, from 16 at column 0 up to 16 +
        // 319*200/320 = 215 at the last column.
        for (int i = 0; i < w * h; i++) frame[i] = (byte)(16 + (i % w) * 200 / w);
        // All chroma is set to 128, so the frame is grey and only the luma plane is compared
        // below.
        Array.Fill(frame, (byte)128, w * h, w * h / 2);
        using var encoder = new VideoCodec(true, w, h, 20, kind, 65, 1400);
        using var decoder = new VideoCodec(false, w, h, 20, kind);
        Assert.Null(decoder.Output(out _, out _)); // S_FALSE: nothing decoded yet
        int images = 0;
        for (int pass = 0; pass < 4; pass++)
        {
            // Quality is lowered before the third frame, and the luma error bound must still hold
            // for the frames encoded after the change.
            if (pass == 2) encoder.SetQuality(20);
            // Timestamps are 0, 50, 100 and 150, so each decoded image can be matched to its
            // packet's pts.
            encoder.Input(frame, pass * 50);
            // Drains every packet the encoder has ready before the next frame is fed in.
            while (encoder.Output(out long pts, out bool key) is { } packet)
            {
                if (pass == 0)
                {
                    // Packets from the first frame must be key frames, and H.264 output must begin
                    // with a four-byte start code.
                    Assert.True(key);
                    if (kind == VideoKind.H264) Assert.Equal(new byte[] { 0, 0, 0, 1 }, packet[..4]); // Annex-B
                }
                decoder.Input(packet, pts);
                while (decoder.Output(out long shown, out _) is { } image)
                {
                    Assert.Equal(pts, shown);
                    Assert.Equal(frame.Length, image.Length);
                    double error = 0;
                    // Sums the absolute luma differences for a mean per pixel; chroma is not
                    // compared.
                    for (int i = 0; i < w * h; i++) error += Math.Abs(image[i] - frame[i]);
                    Assert.True(error / (w * h) < 3, kind + " luma error " + error / (w * h));
                    images++;
                }
            }
        }
        // Expects one image per input frame, so any frame the decoder holds back or drops changes
        // this count.
        Assert.Equal(4, images);
    }

    [Fact]
    public void DetectFindsEveryCodec()
    {
        var kinds = VideoCapabilities.Detect(true).Kinds;
        Assert.Equal(3, kinds.Length);
    }

    [Fact]
    public void OpusRoundTripKeepsTone()
    {
        // Two channels at 48000 Hz; each Encode call takes 960 samples per channel, which is 20
        // ms.
        using var encoder = new LinuxSoundCodec(true, 48000, 2);
        using var decoder = new LinuxSoundCodec(false, 48000, 2);
        var pcm = new float[960 * 2];
        double energy = 0; int count = 0;
        for (int frame = 0; frame < 6; frame++)
        {
            // Writes the same 440 Hz sine with amplitude 0.2 to both channels, and frame * 960 + i
            // carries its phase on across frames.
            for (int i = 0; i < 960; i++) pcm[2 * i] = pcm[2 * i + 1] = (float)(.2 * Math.Sin(Math.Tau * 440 * (frame * 960 + i) / 48000.0));
            var samples = decoder.Decode(encoder.Encode(pcm, 960));
            // 960 samples times two channels gives 1920 values per decoded frame.
            Assert.Equal(1920, samples.Length);
            // Frames 0 and 1 are left out, so the RMS covers 4 frames x 1920 = 7680 values.
            if (frame > 1) foreach (var s in samples) { energy += (double)s * s; count++; }
        }
        Assert.InRange(Math.Sqrt(energy / count), 3500, 5800); // 0.2 / sqrt(2) * 32768 ≈ 4634
    }
}
