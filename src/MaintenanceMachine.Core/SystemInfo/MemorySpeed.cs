using System.Globalization;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// The rated speed a memory module is sold at, read from its part number. Only where the part
/// number says it plainly: a wrong guess would report memory as slower than rated when it isn't,
/// so anything else is null.
/// </summary>
public static partial class MemorySpeed
{
    // The speeds modules are sold at, in MT/s. A part number's speed code is matched against these.
    private static readonly int[] Rated =
    {
        1333, 1600, 1866, 2133, 2400, 2666, 2933, 3000, 3200, 3466, 3600, 3733, 3866, 4000,
        4266, 4400, 4800, 5200, 5600, 6000, 6400, 6800, 7200, 8000,
    };

    /// <summary>
    /// Kingston's two-digit code ("KVR26S19D8/16" is 2666, "KF436C17…" is 3600), or a full
    /// speed just before the CAS latency as in "F4-3600C16…" and "CMK16GX4M2B3200C16".
    /// </summary>
    public static int? FromPartNumber(string? partNumber)
    {
        // Blank or missing part numbers have no speed to read, so they give null.
        if (string.IsNullOrWhiteSpace(partNumber)) return null;
        var part = partNumber.Trim().ToUpperInvariant();

        if (KingstonCode().Match(part) is { Success: true } kingston)
        {
            var code = kingston.Groups[1].Value;
            // The two-digit code is matched as the start of a listed speed: "26" matches only 2666
            // and "36" only 3600.
            var matches = Rated.Where(s => s.ToString(CultureInfo.InvariantCulture).StartsWith(code, StringComparison.Ordinal)).ToList();
            // A code that fits no listed speed, or more than one, gives null rather than a guess.
            return matches.Count == 1 ? matches[0] : null;
        }

        // The lookbehind keeps the four digits from being the tail of a longer number. Only a
        // listed speed counts, so "1234C16" gives null.
        return WithLatency().Match(part) is { Success: true } m
               && int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) is var speed
               && Rated.Contains(speed)
            ? speed
            : null;
    }

    [GeneratedRegex(@"^(?:KVR|KF\d|KCP\d)(\d{2})\D")] private static partial Regex KingstonCode();
    [GeneratedRegex(@"(?<!\d)(\d{4})C\d{2}")] private static partial Regex WithLatency();
}
