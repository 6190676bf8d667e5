using System.Globalization;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.Core.Repair;

/// <summary>Reads CHKDSK's three-stage online file-system scan, including the NTFS change journal.</summary>
public sealed partial class ChkdskOutputParser : ToolOutputParser
{
    /// <summary>Approximate wall-clock weight of each online stage, used to merge them into one bar.</summary>
    private static readonly double[] StageWeights = [0.15, 0.80, 0.05];

    private int _stage;
    /// <summary>
    /// This is the furthest the bar has reached. It never goes down and never passes 99, so the bar
    /// can't show finished before the tool ends.
    /// </summary>
    private double _highest;

    /// <summary>The stage being read right now, 1–3, or 0 before the first one.</summary>
    public int Stage => _stage;

    protected override void OnSegment(string segment)
    {
        // The English header is tried first. The any-language form accepts only stages 1 to 3.
        var stage = StageHeader().Match(segment);
        if (!stage.Success)
        {
            stage = AnyLanguageStageHeader().Match(segment);
        }

        if (stage.Success)
        {
            _stage = int.Parse(stage.Groups[1].Value, CultureInfo.InvariantCulture);
            Latest = new ToolProgress(StageName(_stage), Overall(_stage, 0));
            return;
        }

        var progress = StageProgress().Match(segment);
        // A stage percentage before any stage header is ignored.
        if (progress.Success && _stage > 0)
        {
            var percent = double.Parse(progress.Groups[1].Value, CultureInfo.InvariantCulture);
            Latest = new ToolProgress(StageName(_stage), Overall(_stage, percent));
            return;
        }

        // The Usn Journal check carries no percentage of its own; waiting silently on a slow machine
        // reads as a hang, so it gets a visible, non-regressing step: nearly done once a stage has run,
        // and where the bar stands when it comes before stage 1.
        if (segment.Contains("Usn Journal", StringComparison.OrdinalIgnoreCase))
        {
            if (_stage > 0)
            {
                _highest = Math.Max(_highest, 99);
            }

            Latest = new ToolProgress("Checking the change journal", _highest);
            return;
        }

        // Fallback: any other progress line that carries a percentage.
        if (FirstPercentOnProgressLine(segment) is { } fallback)
        {
            Latest = _stage > 0
                ? new ToolProgress(StageName(_stage), Overall(_stage, fallback))
                : new ToolProgress(StageName(0), _highest = Math.Max(_highest, Math.Min(99, fallback)));
        }
    }

    /// <summary>
    /// The first percentage on a progress line, or <c>null</c> when there is none or it exceeds 100.
    /// A single percentage only counts on a line that also holds a <c>;</c>.
    /// </summary>
    private static double? FirstPercentOnProgressLine(string segment)
    {
        var matches = AnyPercent().Matches(segment);
        // A lone percentage on a line without ';' is ignored.
        if (matches.Count == 0 || (matches.Count == 1 && !segment.Contains(';', StringComparison.Ordinal)))
        {
            return null;
        }

        // Decimal commas are accepted, so "12,5 %" reads as 12.5.
        var percent = double.Parse(
            matches[0].Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        return percent <= 100 ? percent : null;
    }

    private static string StageName(int stage) => stage switch
    {
        1 => "Stage 1 of 3: checking the file system structure",
        2 => "Stage 2 of 3: checking file names and folders",
        3 => "Stage 3 of 3: checking security settings",
        _ => "Checking the file system",
    };

    private double Overall(int stage, double stagePercent)
    {
        // The stage is clamped to 1–3 to keep the index in range. The weights sum to 1, so stage 2
        // at 50% gives 100 × (0.15 + 0.80 × 0.5) = 55.
        var index = Math.Clamp(stage, 1, StageWeights.Length) - 1;
        var completed = StageWeights.Take(index).Sum();
        var overall = 100 * (completed + (StageWeights[index] * stagePercent / 100.0));
        _highest = Math.Max(_highest, Math.Min(99, overall));
        return _highest;
    }

    [GeneratedRegex(@"^Stage (\d+):", RegexOptions.IgnoreCase)]
    private static partial Regex StageHeader();

    [GeneratedRegex(@"Stage:\s*(\d{1,3})%", RegexOptions.IgnoreCase)]
    private static partial Regex StageProgress();

    [GeneratedRegex(@"^[\p{L}\p{M}]+\s?([1-3])\s?:")]
    private static partial Regex AnyLanguageStageHeader();

    [GeneratedRegex(@"(\d{1,3}(?:[.,]\d+)?)\s?%")]
    private static partial Regex AnyPercent();
}
