/*
 * Keeps the proxy options and the approved trust string in a sealed connection.sealed file inside
 * the profile directory. Load must run first. It records the directory, applies any saved
 * settings, and gives SchoolNetworkTrust a callback that updates ApprovedTrust and saves at once.
 * Save throws until Load has run.
 */
using System;
using System.IO;
using System.Text.Json;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

internal static class NetworkPreferences
{
    static string? profile;
    internal static string ApprovedTrust { get; private set; } = "";

    internal sealed class Saved
    {
        public ProxyOptions Proxy = new();
        public string Trust = "";
    }

    internal static void Load(string directory)
    {
        profile = directory;
        var bytes = SealedFile.Read(Path.Combine(directory, "connection.sealed"));
        // The try/finally is the body of this if, so bytes are cleared only when a file was read.
        // A missing file keeps the defaults, while a malformed one throws out of Load before
        // SchoolNetworkTrust is configured.
        if (bytes is not null) try
        {
            // IncludeFields is needed because Saved stores its data in public fields, and Save
            // uses it for the same reason.
            var loaded = JsonSerializer.Deserialize<Saved>(bytes, new JsonSerializerOptions
            {
                IncludeFields = true,
                MaxDepth = 8
            }) ?? throw new InvalidDataException("Настройки соединения");
            // Null members and a trust string longer than 16384 characters are rejected before any
            // setting is applied.
            if (loaded.Proxy is null || loaded.Trust is null || loaded.Trust.Length > 16384)
                throw new InvalidDataException("Настройки соединения");
            loaded.Proxy.Validate();
            WindowsProxy.SetOptions(loaded.Proxy);
            ApprovedTrust = loaded.Trust;
        }
        finally { Crypto.Clear(bytes); }

        SchoolNetworkTrust.Configure(ApprovedTrust, value =>
        {
            ApprovedTrust = value;
            Save();
        });
    }

    internal static void Save()
    {
        if (profile is null) throw new InvalidOperationException("Настройки ещё загружаются.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Saved
        {
            Proxy = WindowsProxy.Options,
            Trust = ApprovedTrust
        }, new JsonSerializerOptions { IncludeFields = true });
        // The serialized bytes are cleared even if the write throws.
        try { SealedFile.Write(Path.Combine(profile, "connection.sealed"), bytes); }
        finally { Crypto.Clear(bytes); }
    }
}
