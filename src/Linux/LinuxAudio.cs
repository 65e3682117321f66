/*
 * Wraps libopus through P/Invoke, so that a codec instance either encodes interleaved float
 * samples into Opus packets or decodes packets into interleaved 16-bit samples. It also starts and
 * stops external audio helper processes. The direction, rate and channel count are fixed by the
 * constructor. Calling the other direction's method, or any method after Dispose, throws
 * ArgumentException. Each call allocates a maximum-size buffer, lets the library fill it and trims
 * the array to the reported length.
 */
using System.Diagnostics;

namespace SoldeLin.Linux;

internal sealed class LinuxSoundCodec : IDisposable
{
    private nint value;
    private readonly bool encode;
    private readonly int channels;

    [System.Runtime.InteropServices.DllImport("libopus.so.0", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern nint opus_encoder_create(int rate, int channels, int application, out int error);
    [System.Runtime.InteropServices.DllImport("libopus.so.0", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern nint opus_decoder_create(int rate, int channels, out int error);
    [System.Runtime.InteropServices.DllImport("libopus.so.0", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int opus_encode_float(nint encoder, float[] input, int frames, byte[] output, int maximum);
    [System.Runtime.InteropServices.DllImport("libopus.so.0", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int opus_decode(nint decoder, byte[] input, int length, short[] output, int frames, int fec);
    [System.Runtime.InteropServices.DllImport("libopus.so.0", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern void opus_encoder_destroy(nint value);
    [System.Runtime.InteropServices.DllImport("libopus.so.0", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern void opus_decoder_destroy(nint value);

    public LinuxSoundCodec(bool encode, int rate = 48000, int channels = 2)
    {
        // Accepts only these sample rates, and mono or stereo.
        if (rate is not (8000 or 12000 or 16000 or 24000 or 48000) || channels is not (1 or 2))
            throw new ArgumentException("Audio format");
        this.encode = encode;
        this.channels = channels;
        value = encode
            ? opus_encoder_create(rate, channels, 2049, out int error)
            : opus_decoder_create(rate, channels, out error);
        // Creation fails if no handle comes back or if the library reports an error code.
        if (value == nint.Zero || error != 0) // OPUS_OK
            throw new InvalidDataException("Не удалось открыть звуковой кодек.");
    }

    public byte[] Encode(float[] samples, int frames)
    {
        // samples must hold exactly frames times channels interleaved values, and frames is capped
        // at 120*48 = 5760 whatever the rate; for example, 960 stereo frames need 1920 floats.
        if (!encode || value == nint.Zero || samples == null
            || frames < 1 || frames > 120 * 48 || samples.Length != frames * channels)
            throw new ArgumentException("Audio samples");
        var packet = new byte[1024 * 64];
        int length = opus_encode_float(value, samples, frames, packet, packet.Length);
        // Any result below 1 is treated as failure.
        if (length < 1) throw new InvalidDataException("Не удалось передать звук.");
        // The 64 KiB buffer is trimmed to the byte count the encoder returned.
        Array.Resize(ref packet, length);
        return packet;
    }

    public short[] Decode(byte[] packet)
    {
        if (encode || value == nint.Zero || packet == null
            || packet.Length < 1 || packet.Length > 1024 * 64)
            throw new ArgumentException("Audio packet");
        // This leaves room for 5760 frames per channel, which is 11520 shorts for stereo.
        var samples = new short[120 * 48 * channels];
        // The final argument 0 turns off forward error correction during decoding.
        int frames = opus_decode(value, packet, packet.Length, samples, 120 * 48, 0);
        if (frames < 0 || frames > 120 * 48)
            throw new InvalidDataException("Некорректные звуковые данные.");
        // Keeps only the decoded data; for example, 960 stereo frames leave 1920 samples.
        Array.Resize(ref samples, frames * channels);
        return samples;
    }

    public void Dispose()
    {
        if (value == nint.Zero) return;
        if (encode) opus_encoder_destroy(value);
        else opus_decoder_destroy(value);
        // Zeroing the handle makes a second Dispose do nothing and makes later Encode or Decode
        // calls throw.
        value = nint.Zero;
    }
}

internal static class AudioProcess
{
    internal static Process Start(string executable, params string[] arguments)
    {
        // Requires an absolute path to an existing file, so no search path is consulted.
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
            throw new IOException("Установите пакет pulseaudio-utils для передачи звука.");
        var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string value in arguments) info.ArgumentList.Add(value);
        var process = Process.Start(info) ?? throw new IOException("Не удалось запустить передачу звука.");
        // Error output is read and discarded asynchronously so the child cannot stall on a full
        // error pipe; standard input and output stay redirected for the caller.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    internal static void Stop(Process? process)
    {
        try
        {
            // Kill(true) ends the whole process tree. An InvalidOperationException raised by
            // HasExited or Kill is ignored, and the process object is always disposed.
            if (process != null && !process.HasExited) process.Kill(true);
        }
        catch (InvalidOperationException) { }
        finally { process?.Dispose(); }
    }
}
