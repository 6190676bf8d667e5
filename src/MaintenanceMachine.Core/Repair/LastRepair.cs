/*
 * Records what a finished repair run did and turns it into display text. From builds the record
 * from step results, ignoring restore-point steps. It derives the tool, the mode and the flags.
 * Scope and Verdict read those fields to build the label and the outcome sentence, and Describe
 * joins Scope with a relative time from Ago. NeverStarted carries JsonIgnore, so System.Text.Json
 * does not write it when the record is serialized.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// What the last repair run actually did, kept between runs.
/// </summary>
public sealed record LastRepairRun(
    DateTimeOffset FinishedAt,
    bool FullSequence,
    RepairTool? Tool,
    RepairMode Mode,
    StepStatus Overall,
    bool RepairedSomething)
{
    public static LastRepairRun From(
        IReadOnlyList<StepResult> results, StepStatus overall, DateTimeOffset finishedAt)
    {
        // Repair steps only.
        List<RepairStep> repairSteps = results.Select(r => r.Step)
            .Where(s => s.Kind != RepairStepKind.RestorePoint).ToList();

        // A tool is named only when exactly one distinct step kind remains; for example, Dism plus
        // Sfc, or no repair steps at all, gives null and so FullSequence. Any kind other than
        // Chkdsk or Dism maps to Sfc. Mode is Repair if any step repaired, else CheckOnly.
        List<RepairStepKind> kinds = repairSteps.Select(s => s.Kind).Distinct().ToList();
        RepairTool? tool = kinds.Count == 1 ? kinds[0] switch
        {
            RepairStepKind.Chkdsk => RepairTool.Chkdsk,
            RepairStepKind.Dism => RepairTool.Dism,
            _ => RepairTool.Sfc
        } : null;

        // OnlyRecurringFiles is set only for a succeeded run in which some step still reports
        // recurring files.
        return new LastRepairRun(
            finishedAt,
            FullSequence: tool is null,
            Tool: tool,
            Mode: repairSteps.Any(s => s.Mode == RepairMode.Repair) ? RepairMode.Repair : RepairMode.CheckOnly,
            Overall: overall,
            RepairedSomething: results.Any(r => r.Outcome.RepairedSomething))
        {
            NeverStarted = results.Any(r => r.Outcome.AnotherRunActive),
            OnlyRecurringFiles = overall == StepStatus.Succeeded
                && results.Any(r => r.Outcome.RecurringFiles is { Count: > 0 })
        };
    }

    /// <summary>
    /// The run did not start because another run was active.
    /// </summary>
    [JsonIgnore] public bool NeverStarted { get; init; }

    /// <summary>
    /// Ended with no new problems, but SFC is reporting files it found before.
    /// </summary>
    public bool OnlyRecurringFiles { get; init; }

    /// <summary>
    /// With Tool Dism and Mode Repair, this gives "DISM repair"; without a single tool, it gives
    /// one of the two full-sequence labels.
    /// </summary>
    public string Scope => FullSequence
        ? (Mode == RepairMode.Repair ? "Full check and repair" : "Full check")
        : $"{Tool?.ToString().ToUpperInvariant()} {(Mode == RepairMode.Repair ? "repair" : "check")}";

    /// <summary>
    /// Within Succeeded, RepairedSomething outranks OnlyRecurringFiles, which outranks the plain
    /// clean messages.
    /// </summary>
    public string Verdict => Overall switch
    {
        StepStatus.Succeeded => RepairedSomething
            ? "Windows was repaired"
            : OnlyRecurringFiles ? "No new problems found"
            : Mode == RepairMode.Repair ? "Checked and found clean" : "Scanned and found clean",
        StepStatus.Attention => "Found problems that need attention",
        StepStatus.Cancelled => "Stopped before it finished",
        StepStatus.WaitingForRestart => "Paused: restart to finish",
        _ => "Didn't complete"
    };

    public string Describe(DateTimeOffset now) => $"{Scope}, {Ago(now - FinishedAt, FinishedAt)}";

    /// <summary>
    /// Thresholds are checked in order, for example 90 minutes (TotalHours 1.5) gives "1 hour ago"
    /// and 50 days gives an absolute local date. A negative span also gives "just now".
    /// </summary>
    public static string Ago(TimeSpan span, DateTimeOffset when)
    {
        var t = CultureInfo.CurrentCulture;
        return span.TotalMinutes < 1 ? "just now"
             : span.TotalMinutes < 2 ? "1 minute ago"
             : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} minutes ago"
             : span.TotalHours < 2 ? "1 hour ago"
             : span.TotalDays < 1 ? $"{(int)span.TotalHours} hours ago"
             : span.TotalDays < 2 ? "yesterday"
             : span.TotalDays < 45 ? $"{(int)span.TotalDays} days ago"
             : "on " + when.ToLocalTime().ToString("d MMMM yyyy", t);
    }
}
