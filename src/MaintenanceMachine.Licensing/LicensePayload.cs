/*
 * Holds the signed license payload read from snake_case JSON and derives from it the license state
 * and the add-ons still running at a given moment. Every time string goes through ParseTime, which
 * reads times without an offset as UTC. ExpiresAt and IssuedAt parse on each access, so an
 * unreadable exp surfaces as a FormatException from StateAt. StateAt checks the status string
 * first, then places now against exp and against exp plus Grace days.
 */
using System.Text.Json.Serialization;

namespace RaldaVio;

public enum LicenseState
{
    Unlicensed,
    Trial,
    TrialExpired,
    Licensed,
    Grace,        // past expiry but within grace
    Lapsed,       // past expiry and grace, or a status other than active/past_due
}

/// <summary>The signed payload, snake_case JSON.</summary>
public sealed class LicensePayload
{
    [JsonPropertyName("v")] public int V { get; set; }
    [JsonPropertyName("kid")] public string Kid { get; set; } = "";
    [JsonPropertyName("lic")] public string Lic { get; set; } = "";
    [JsonPropertyName("cust")] public string? Cust { get; set; }
    [JsonPropertyName("prod")] public string Prod { get; set; } = "";
    [JsonPropertyName("features")] public string[]? Features { get; set; }
    [JsonPropertyName("seats")] public int Seats { get; set; }
    [JsonPropertyName("mach")] public string Mach { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("exp")] public string Exp { get; set; } = "";
    [JsonPropertyName("addons")] public Dictionary<string, string>? Addons { get; set; }
    [JsonPropertyName("upd")] public string? Upd { get; set; }
    [JsonPropertyName("iat")] public string Iat { get; set; } = "";
    [JsonPropertyName("grace")] public int Grace { get; set; }

    public DateTimeOffset ExpiresAt => ParseTime(Exp);
    public DateTimeOffset IssuedAt => ParseTime(Iat);
    /// <summary>
    /// Only an exact yyyy-MM-dd string parses; any other form throws FormatException when read.
    /// </summary>
    public DateOnly? UpdatesUntil => Upd is null ? null : DateOnly.ParseExact(Upd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);

    // Times without an offset are taken as UTC.
    internal static DateTimeOffset ParseTime(string s) =>
        DateTimeOffset.Parse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);

    /// <summary>Add-ons whose term has not run out yet, with the time each one ends.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> ActiveAddonsAt(DateTimeOffset now)
    {
        // Keys compare case-insensitively, so slugs differing only in case collapse to one entry,
        // the one enumerated last.
        var active = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        if (Addons is null)
            return active;
        foreach (var (slug, term) in Addons)
        {
            try
            {
                var until = ParseTime(term);
                // The comparison is strict: a term ending exactly at now already counts as ended.
                if (until > now)
                    active[slug] = until;
            }
            catch (FormatException)
            {
                // an unreadable term counts as no entitlement
            }
        }
        return active;
    }

    public LicenseState StateAt(DateTimeOffset now)
    {
        var exp = ExpiresAt;
        // Trials get no grace period, since Grace is only consulted for active or past_due.
        if (Status == "trial")
            return now < exp ? LicenseState.Trial : LicenseState.TrialExpired;

        if (Status != "active" && Status != "past_due") return LicenseState.Lapsed;
        if (now < exp) return LicenseState.Licensed;
        // Grace counts whole days after exp: with Grace 7, three days past exp gives Grace and
        // eight days past gives Lapsed; Grace 0 goes straight to Lapsed.
        if (now < exp.AddDays(Grace)) return LicenseState.Grace;
        return LicenseState.Lapsed;
    }
}
