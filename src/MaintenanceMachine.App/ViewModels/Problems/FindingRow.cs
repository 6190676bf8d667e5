using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MaintenanceMachine.Core.Problems;

namespace MaintenanceMachine.App.ViewModels.Problems;

/// <summary>A finding as the UI shows it: severity labels, the evidence behind it, and gentle
/// advice. This is the ONLY place enum values are turned into wording.</summary>
public sealed class FindingRow
{
    public FindingRow(ProblemFinding finding) => Finding = finding;

    public ProblemFinding Finding { get; }

    public string Title => Finding.Title;
    public ProblemSeverity Severity => Finding.Severity;
    public string SeverityText => ProblemText.Severity(Finding.Severity);
    public string? When => Finding.WhenText;
    public string? FixText => Finding.FixText;

    /// <summary>The machine came back to this exact problem - "this didn't work".</summary>
    public bool CameBack => Finding.Relation == FixRelation.AgainAfterFix && Finding.First < Finding.RelatedFix!.Time;

    public bool IsNew => Finding.NewSinceLastCheck;

    public string Explanation => Finding.Explanation;
    public string? Advice => Finding.Advice;

    /// <summary>The evidence behind the finding: the last few events, newest first, in plain
    /// words. Hidden behind "what we found" - it's verification, not front-and-centre.</summary>
    public IReadOnlyList<string> Technical
    {
        get
        {
            // At most 12 events are listed. With 20 events, 12 lines show, followed by "…and 8
            // more".
            var shown = Finding.Events.OrderByDescending(e => e.Time).Take(12).Select(e =>
                $"{e.Time.ToLocalTime():d MMM yyyy HH:mm} · {e.Log} · {e.Provider} · event {e.Id}{Extra(e)}");
            return shown.Concat(Finding.Events.Count > 12 ? [$"…and {Finding.Events.Count - 12} more"] : [])
                        .ToList();
        }
    }

    /// <summary>Add the datum that identifies the group when the finding's grouping is broader
    /// than one subject (a service group, for instance).</summary>
    private string Extra(LogEvent e)
    {
        // Nothing is added when the finding has its own subject, or when the first datum is
        // missing or blank.
        if (Finding.Subject is not null || e.Data.Count == 0 || string.IsNullOrWhiteSpace(e.Data[0]))
        {
            return string.Empty;
        }

        // Shell-experience-host and similar events carry the error CODE as a signed decimal
        // in the data array; render it as hex with an explicit 0x prefix so a non-technical
        // reader sees it the way every Microsoft KB references it (0x80070002, 0x8007007B).
        string raw = e.Data[0];
        // Only negative numbers are rewritten, as their 32-bit pattern: "-2147024894" becomes
        // 0x80070002. A positive or non-numeric value is shown trimmed, as it stands.
        string code = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int asInt) && asInt < 0
            ? $"0x{asInt:X8}"
            : raw.Trim();

        // ModernDeployment data[1] is a provisioned-Store-package full name (e.g.
        // MSTeams_26257.1301.4073.3734_x64__8wekyb3d8bbwe). Translate to the friendly app
        // name so the user sees "Microsoft Teams" instead of the Store-internal id.
        string extra = Finding.Kind == ProblemKind.StoreUpdatesWaiting && e.Data.Count > 1
            ? ProblemText.StoreName(e.Data[1])
            : string.Empty;
        // The app name, when there is one, comes before the code.
        return extra.Length > 0 ? " · " + extra + " · " + code : " · " + code;
    }
}
