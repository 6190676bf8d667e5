using System.Globalization;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Whether a disk check is queued for the next boot. An autochk entry naming the volume or a
/// set dirty bit means scheduled; if either source could not be read the answer is
/// unconfirmed; only both readable and clean is not scheduled.
/// </summary>
public static partial class BootCheck
{
    public static SpotFixResult Judge(string volume, IReadOnlyList<string>? bootExecute, bool? dirty)
    {
        // A positive from either source wins even when the other could not be read, so an
        // unreadable dirty bit never hides a queued autochk entry.
        if ((bootExecute is not null && bootExecute.Any(entry => NamesVolume(entry, volume))) || dirty == true)
            return SpotFixResult.Scheduled;

        // Reached only when nothing showed a pending check; one unreadable source is enough to
        // withhold "not scheduled".
        if (bootExecute is null || dirty is null)
            return SpotFixResult.Unconfirmed;

        return SpotFixResult.NotScheduled;
    }

    /// <summary>
    /// The volume is expected in "D:" form, since the captured letter gets a colon appended before
    /// an ordinal, case-insensitive comparison.
    /// </summary>
    private static bool NamesVolume(string entry, string volume) =>
        entry.Contains("autochk", StringComparison.OrdinalIgnoreCase)
        && VolumeToken().Matches(entry).Any(
            m => string.Equals(m.Groups[1].Value + ":", volume, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The letter must follow "\??\" or whitespace and be followed by a backslash, whitespace or
    /// the end, so "autocheck autochk /p \??\D:" yields "D".
    /// </summary>
    [GeneratedRegex(@"(?:\\\?\?\\|\s)([A-Za-z]):(?=\\|\s|$)")]
    private static partial Regex VolumeToken();

    /// <summary>The letter that answers "yes" at a localized console prompt.</summary>
    public static string YesAnswer(CultureInfo uiCulture) => uiCulture.TwoLetterISOLanguageName switch
    {
        "de" or "nl" or "sv" or "da" or "nb" or "nn" or "no" => "J",
        "fr" => "O",
        "ca" or "es" or "it" or "pt" => "S",
        "pl" => "T",
        "cs" or "sk" => "A",
        "hu" => "I",
        "fi" => "K",
        "tr" => "E",
        _ => "Y",
    };
}
