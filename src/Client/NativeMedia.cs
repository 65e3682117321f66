/*
 * Decompresses Zstandard data through the system libzstd into a buffer of the caller's maximum
 * size, then trims that buffer to the decompressed length.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SoldeLin.Client;

public static class NativeMedia
{
    [DllImport("libzstd.so.1", CallingConvention = CallingConvention.Cdecl)]
    private static extern UIntPtr ZSTD_decompress(byte[] output, UIntPtr capacity, byte[] input, UIntPtr size);
    [DllImport("libzstd.so.1", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint ZSTD_isError(UIntPtr code);

    public static byte[] Expand(byte[] input, int maximum, int expected = -1)
    {
        // Input may be at most 4 MiB and output capacity 1 byte to 32 MiB, because the whole
        // maximum is allocated before decompressing.
        if (input == null || input.Length < 1 || input.Length > 4194304 || maximum < 1 || maximum > 33554432)
            throw new InvalidDataException("Compressed bounds");
        var output = new byte[maximum];
        var result = ZSTD_decompress(output, (UIntPtr)output.Length, input, (UIntPtr)input.Length);
        // The call fails on a library error code, on a size beyond the capacity, or, when expected
        // is 0 or more, on any length other than expected. The default of -1 skips that last
        // check.
        if (ZSTD_isError(result) != 0 || result.ToUInt64() > (ulong)maximum
            || (expected >= 0 && (long)result.ToUInt64() != expected))
            throw new InvalidDataException("Compressed data invalid");
        // Array.Resize copies the data into a new array of the exact decompressed length.
        Array.Resize(ref output, (int)result);
        return output;
    }
}
