using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace SoldeLin.Linux;

/// <summary>Exchanges length-prefixed JSON messages with local processes of the same Unix account.</summary>
internal static class HostIpc
{
    /// <summary>Bounds local JSON allocations before any request contents are read.</summary>
    internal const int MaximumBytes = 2097152;
    [DllImport("libc")]
    private static extern uint geteuid();

    [DllImport("libc")]
    private static extern int getsockopt(int fd, int level, int option, out Peer peer, ref uint length);

    /// <summary>Verifies the Linux peer identity provided by SO_PEERCRED.</summary>
    internal static bool SameOwner(Socket socket)
    {
        // Twelve bytes is the size of Peer (three 4-byte fields); a shorter fill fails the length
        // test below. Level 1 and option 17 are SOL_SOCKET and SO_PEERCRED on Linux.
        uint length = 12;
        return getsockopt(socket.SafeHandle.DangerousGetHandle().ToInt32(),
            1, 17, out var peer, ref length) == 0
            && length == 12 && peer.Uid == geteuid()
            && peer.Pid > 0;
    }

    /// <summary>Uses the installed per-user rendezvous in the normal profile.</summary>
    internal static string SocketPath(string profile)
    {
        var owner = InstalledOwner.Current;
        // The installed socket is used only when this account owns the installation and the
        // profile resolves to the installed profile path; otherwise the socket lives inside the
        // given profile.
        return !owner.IsCurrentUser || Path.GetFullPath(profile) != owner.ProfilePath
            ? Path.Combine(profile, "host.sock") : owner.SocketPath;
    }

    /// <summary>Sends a length-prefixed JSON object.</summary>
    internal static void Send(Stream stream, object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value,
            new JsonSerializerOptions { IncludeFields = true, MaxDepth = 16 });
        // The serialized bytes are zeroed even when the size check throws.
        try
        {
            // Two bytes is the smallest JSON object, "{}". Receive applies the same bounds, so
            // either side rejects what the other would.
            if (bytes.Length < 2 || bytes.Length > MaximumBytes)
                throw new InvalidDataException("Local message size");
            Span<byte> size = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(size, bytes.Length);
            stream.Write(size);
            stream.Write(bytes);
            stream.Flush();
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Reads one bounded JSON message and closes the parsed document immediately.</summary>
    internal static JsonElement Receive(Stream stream)
    {
        Span<byte> size = stackalloc byte[4];
        stream.ReadExactly(size);
        // A prefix with the high bit set reads as negative and is rejected here, before any
        // allocation.
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(size);
        if (length < 2 || length > MaximumBytes)
            throw new InvalidDataException("Local message size");
        var bytes = new byte[length];
        try
        {
            stream.ReadExactly(bytes);
            using var document = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Local message object");
            // The clone outlives the disposed document and the zeroed buffer.
            return document.RootElement.Clone();
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Performs one same-account request with a strict server failure path.</summary>
    internal static JsonElement Call(string profile, string action, object? data = null)
    {
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        socket.ReceiveTimeout = 10000;
        socket.SendTimeout = 10000;
        socket.Connect(new UnixDomainSocketEndPoint(SocketPath(profile)));
        // The peer check runs before anything is sent, so no request reaches a listener owned by
        // another account.
        if (!SameOwner(socket)) throw new IOException("Служба принадлежит другому пользователю.");
        using var stream = new NetworkStream(socket, false);
        Send(stream, new { action, data = data ?? new { } });
        var value = Receive(stream);
        // A reply without "ok", "error" or "result", or with a non-boolean "ok", throws from
        // GetProperty or GetBoolean.
        if (!value.GetProperty("ok").GetBoolean())
            throw new IOException(value.GetProperty("error").GetString());
        return value.GetProperty("result").Clone();
    }

    /// <summary>Returns a bounded optional text field from a decoded helper response.</summary>
    internal static string Text(JsonElement data, string key, int maximum)
    {
        // A missing or non-string field reads as empty. An oversized one throws instead of being
        // truncated.
        var value = data.TryGetProperty(key, out var element)
            && element.ValueKind == JsonValueKind.String ? element.GetString() ?? "" : "";
        if (value.Length > maximum) throw new InvalidDataException("Local field size");
        return value;
    }

    /// <summary>Returns true only when the field is present and set to true.</summary>
    internal static bool Flag(JsonElement data, string key)
        => data.TryGetProperty(key, out var element)
            && element.ValueKind == JsonValueKind.True;

    [StructLayout(LayoutKind.Sequential)]
    private struct Peer
    {
        /// <summary>
        /// Field order must stay pid, uid, gid to match the kernel credential layout read by
        /// getsockopt.
        /// </summary>
        public int Pid;
        public uint Uid, Gid;
    }
}
