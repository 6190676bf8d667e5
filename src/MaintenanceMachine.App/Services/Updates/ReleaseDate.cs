using System.Globalization;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.App.Services.Updates;

/// <summary>
/// The day a release was made, which decides whether a licence's free updates cover it. The release notes say it on
/// a line of its own, "Released: 2026-03-14": the same day the build stamps as its BuildDate (the App's project),
/// which the licence compares with the same end date. So an update is downloaded exactly when the licence will
/// still unlock the version it brings.
/// </summary>
public static partial class ReleaseDate
{
    /// <summary>The day in the notes' "Released: yyyy-MM-dd" line; null when there is none or it is no real date.</summary>
    public static DateOnly? Read(string? notesMarkdown)
    {
        // Only the first matching line counts. Example: "released: 2026-3-14" matches, as case is
        // ignored, but fails the exact yyyy-MM-dd parse, so the result is null.
        var line = notesMarkdown is null ? null : Line().Match(notesMarkdown);
        return line is { Success: true }
               && DateOnly.TryParseExact(line.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day
            : null;
    }

    /// <summary>
    /// Whether the licence's free updates cover a release. Only a paid licence in force with an end date limits
    /// updates, as the licence's own check does (a build made after that date does not unlock); a release of an
    /// unknown day can't be shown to fall within it, so it isn't covered.
    /// </summary>
    public static bool IsCovered(DateOnly? until, bool active, DateOnly? released) =>
        !active || until is not { } end || released is { } day && day <= end;

    /// <summary>
    /// Multiline anchors each line, so the line may sit anywhere in the notes. Any non-space run is
    /// captured, and the parse decides whether it is a date.
    /// </summary>
    [GeneratedRegex(@"^\s*Released:\s*(\S+)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex Line();
}
