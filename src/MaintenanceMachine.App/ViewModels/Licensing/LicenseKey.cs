using System.Linq;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.App.ViewModels.Licensing;

/// <summary>
/// Cleans up a pasted license key: whitespace, hyphens, dashes and underscores picked up
/// by copy-paste are dropped and the key becomes a plain "BE-XXXXX-XXXXX-XXXXX-XXXXX".
/// Input that holds no such key comes back trimmed and upper-cased.
/// </summary>
public static partial class LicenseKey
{
    const int KeyLength = 20;

    public static string Normalize(string? input)
    {
        // Upper-casing first lets the pattern, which only knows A-Z, match keys pasted in lower
        // case. Null ends up as an empty string and is returned as such.
        var raw = (input ?? string.Empty).Trim().ToUpperInvariant();

        var m = KeyPattern().Match(raw);
        if (m.Success)
        {
            var body = new System.Text.StringBuilder();
            // Keeps only the 20 key characters, dropping every breaker the pattern allowed between
            // them.
            foreach (var c in m.Groups["body"].Value.Where(char.IsAsciiLetterOrDigit))
            {
                body.Append(c);
            }
            // The pattern always captures exactly 20 letters or digits, so this holds whenever the
            // match succeeded.
            if (body.Length == KeyLength)
            {
                var b = body.ToString();
                // The 20 characters are cut 5/5/5/5, so "be abcde fghij klmno pqrst" becomes
                // "BE-ABCDE-FGHIJ-KLMNO-PQRST".
                return $"BE-{b[..5]}-{b.Substring(5, 5)}-{b.Substring(10, 5)}-{b[15..]}";
            }
        }

        // A partial or surrounded key comes back as typed, only trimmed and upper-cased, so the
        // caller can still judge its length.
        return raw;
    }

    // B, optional breakers (whitespace, hyphens and dashes, underscore), an E, then 20
    // letters/digits each followed by optional breakers, with no letter or digit on
    // either side of the match.
    [GeneratedRegex(@"(?<![A-Z0-9])B[\s\-\u2010-\u2015_]*E[\s\-\u2010-\u2015_]*(?<body>(?:[A-Z0-9][\s\-\u2010-\u2015_]*){19}[A-Z0-9])(?![A-Z0-9])")]
    private static partial Regex KeyPattern();
}
