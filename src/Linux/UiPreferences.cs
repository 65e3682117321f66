using System.Text.Json;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

/// <summary>
/// Window and history preferences of one profile, sealed like the other settings. Load reads the
/// file on every call, so each window sees the last saved values.
/// </summary>
internal sealed class UiPreferences
{
    public bool ShowQualityMonitor { get; set; }
    public bool RecentSessionsAsList { get; set; }
    public bool SaveHistory { get; set; } = true;
    /// <summary>Empty means the relay is chosen automatically.</summary>
    public string PreferredRelay { get; set; } = "";
    string profile = "";
    internal static UiPreferences Load() => Load(Program.Profile.Path);
    internal static UiPreferences Load(string profile)
    {
        var bytes = SealedFile.Read(Path.Combine(profile, "preferences.sealed"));
        try { var value = bytes == null ? new UiPreferences() : JsonSerializer.Deserialize<UiPreferences>(bytes) ?? throw new InvalidDataException("Настройки окна");
            if (value.PreferredRelay == null) throw new InvalidDataException("Настройки окна");
            value.profile = profile; return value; }
        finally { Crypto.Clear(bytes); }
    }
    internal void Save()
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        try { SealedFile.Write(Path.Combine(profile, "preferences.sealed"), bytes); } finally { Crypto.Clear(bytes); }
    }
}
