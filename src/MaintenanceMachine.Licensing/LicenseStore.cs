using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace RaldaVio;

/// <summary>Everything persisted to license.json. Null fields are not written.</summary>
public sealed class StoredLicense
{
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("clock_offset_ms")] public long ClockOffsetMs { get; set; }
    [JsonPropertyName("last_server_time")] public string? LastServerTime { get; set; }
    [JsonPropertyName("last_check")] public string? LastCheck { get; set; }
    [JsonPropertyName("denied")] public string? Denied { get; set; }
    [JsonPropertyName("denied_since")] public string? DeniedSince { get; set; }
    [JsonPropertyName("latest_version")] public string? LatestVersion { get; set; }
    [JsonPropertyName("updates_until")] public string? UpdatesUntil { get; set; }
    [JsonPropertyName("latest_ok_version")] public string? LatestOkVersion { get; set; }
    [JsonPropertyName("seats")] public int? Seats { get; set; }
    [JsonPropertyName("outdated")] public bool Outdated { get; set; }
    [JsonPropertyName("trial_start")] public string? TrialStart { get; set; }
    [JsonPropertyName("trial_email")] public string? TrialEmail { get; set; }
}

/// <summary>
/// The license file plus the registry mark. Trial start is the earlier of the file's trial_start
/// and the registry mark, so copying license.json to a fresh data dir doesn't restart the trial.
/// The mark is stored as a UTC tick count.
/// </summary>
internal sealed class LicenseStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly LicenseConfig _cfg;
    private readonly string _path;

    public LicenseStore(LicenseConfig cfg)
    {
        _cfg = cfg;
        _path = Path.Combine(cfg.ResolvedDataDir, "license.json");
    }

    public StoredLicense Load()
    {
        // A missing file, bad JSON or a literal null all yield an empty StoredLicense.
        try { if (File.Exists(_path)) return JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_path)) ?? new(); }
        catch { /* never crash the host over a busted license file, just no license */ }
        return new();
    }

    public void Save(StoredLicense s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // write then move so an interrupted write can't take the license with it
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
        // The overwriting move swaps the file in one step; a .tmp left by a crash is simply
        // overwritten by the next save.
        File.Move(tmp, _path, overwrite: true);
    }

    public DateTimeOffset? TrialStart(StoredLicense s)
    {
        // An unparseable trial_start throws FormatException from here; it is not caught.
        var file = s.TrialStart is null ? (DateTimeOffset?)null : LicensePayload.ParseTime(s.TrialStart);
        var reg = ReadRegistryMark();
        // The earlier source wins, so neither a rewritten file nor a new mark can push the trial
        // start later.
        if (file is not null && reg is not null) return file < reg ? file : reg;
        return file ?? reg;
    }

    public void MarkTrial(StoredLicense s, DateTimeOffset when)
    {
        // An existing trial_start is kept, and the registry write is first-write-only too, so
        // repeated calls move neither anchor.
        s.TrialStart ??= when.ToString("o");
        WriteRegistryMark(when);
    }

    private DateTimeOffset? ReadRegistryMark()
    {
        try
        {
            using var bk = RegistryKey.OpenBaseKey(_cfg.RegistryHive, RegistryView.Default);
            using var k = bk.OpenSubKey(_cfg.ResolvedRegistryPath);
            // Ticks are read back as UTC to match UtcTicks written below; a non-numeric value
            // counts as no mark.
            if (k?.GetValue("TrialMark") is string v && long.TryParse(v, out var ticks))
                return new DateTimeOffset(ticks, TimeSpan.Zero);
        }
        catch { }
        return null;
    }

    private void WriteRegistryMark(DateTimeOffset when)
    {
        try
        {
            using var bk = RegistryKey.OpenBaseKey(_cfg.RegistryHive, RegistryView.Default);
            using var k = bk.CreateSubKey(_cfg.ResolvedRegistryPath, true);
            // first writer wins: never overwrite an existing mark, that would let a reinstall reset the clock
            if (k.GetValue("TrialMark") is null) k.SetValue("TrialMark", when.UtcTicks.ToString());
        }
        catch { /* the registry may not be writable; the file's trial_start is then the only anchor */ }
    }
}
