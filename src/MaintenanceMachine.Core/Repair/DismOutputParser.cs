using System.Globalization;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.Core.Repair;

/// <summary>Reads DISM's consoled percentage bar.</summary>
/// <remarks>
/// DISM draws <c>[==========================  100.0%                          ]</c> on a single
/// carriage-returning line. The regex accepts the number with or without a space before the
/// percent sign.
/// </remarks>
public sealed partial class DismOutputParser : ToolOutputParser
{
    private readonly string _stage;

    public DismOutputParser(RepairMode mode) =>
        _stage = mode == RepairMode.Repair
            ? "Checking and repairing the component store"
            : "Checking the component store";

    protected override void OnSegment(string segment)
    {
        var bar = ProgressBar().Match(segment);
        if (bar.Success)
        {
            // A comma decimal mark is turned into '.' before the invariant parse, so "57,3" reads
            // as 57.3. Only one decimal digit is captured.
            Latest = new ToolProgress(
                _stage,
                double.Parse(bar.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture));
        }
    }

    [GeneratedRegex(@"\[[=\s]*(\d{1,3}(?:[.,]\d)?)\s*%[=\s]*\]")]
    private static partial Regex ProgressBar();
}
