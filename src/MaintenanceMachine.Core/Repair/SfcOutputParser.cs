/*
 * Turns each SFC output segment into a progress value: a segment holding a one-to-three-digit
 * percentage reports that number, and a scan-start line reports zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.Core.Repair;

/// <summary>Reads the bare percentages SFC prints: <c>8%</c>, then <c>16%</c>, … up to <c>100%</c>.</summary>
public sealed partial class SfcOutputParser : ToolOutputParser
{
    protected override void OnSegment(string segment)
    {
        var percent = VerificationPercent().Match(segment);
        if (percent.Success)
        {
            Latest = new ToolProgress(
                "Checking Windows system files",
                double.Parse(percent.Groups[1].Value, CultureInfo.InvariantCulture));
            // Returning here means a start line that also carries a percentage reports that
            // percentage rather than zero.
            return;
        }

        if (segment.StartsWith("Beginning system scan", StringComparison.OrdinalIgnoreCase)
            || segment.StartsWith("Beginning verification", StringComparison.OrdinalIgnoreCase))
        {
            Latest = new ToolProgress("Checking Windows system files", 0);
        }
    }

    /// <summary>
    /// Whitespace before the sign is optional, so "16 %" and "16%" both give 16.
    /// </summary>
    [GeneratedRegex(@"(\d{1,3})\s*%")]
    private static partial Regex VerificationPercent();
}
