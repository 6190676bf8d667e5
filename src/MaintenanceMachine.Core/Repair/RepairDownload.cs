using System.Globalization;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Progress while DISM downloads a repair file, read from the download
/// lines in the CBS log ("Downloading update (12345678 of 98765432 bytes)").
/// </summary>
public static partial class RepairDownload
{
    [GeneratedRegex(@"DWLD: Downloading update \((\d+) of (\d+) bytes\)")]
    private static partial Regex DownloadLine();

    /// <summary>
    /// (fetched, total) from the last download line. Null when there is no
    /// such line or its total is zero.
    /// </summary>
    public static (long fetched, long total)? Latest(string cbsText)
    {
        var matches = DownloadLine().Matches(cbsText);
        if (matches.Count == 0) return null;
        // The last line in the log is the newest progress.
        var last = matches[^1];
        // A digit run too long for a long throws OverflowException.
        var fetched = long.Parse(last.Groups[1].Value, CultureInfo.InvariantCulture);
        var total = long.Parse(last.Groups[2].Value, CultureInfo.InvariantCulture);
        // Clamping keeps the percent at 100 or below, and a zero total gives null, so Describe
        // never divides by zero.
        return total > 0 ? (Math.Min(fetched, total), total) : null;
    }

    public static string? Describe((long fetched, long total) progress)
    {
        // A finished download shows nothing.
        if (progress.fetched >= progress.total) return null;
        var percent = (int)(progress.fetched * 100 / progress.total);
        // Binary megabytes: 98765432 bytes shows as 94 MB.
        var megabytes = progress.total / 1048576.0;
        return string.Create(CultureInfo.InvariantCulture,
            $"Downloading repair files from Windows Update: {percent}% of {megabytes:0} MB");
    }
}
