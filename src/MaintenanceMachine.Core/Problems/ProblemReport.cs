namespace MaintenanceMachine.Core.Problems;

/// <summary>One line in the timeline of what happened on the PC.</summary>
public sealed record TimelineEntry(
    DateTimeOffset Time,
    TimelineKind Kind,
    string Text,
    ProblemSeverity? Severity = null);

/// <summary>What Check my PC found, with the timeline it was read from.</summary>
public sealed record ProblemReport(
    DateTimeOffset Since,
    IReadOnlyList<ProblemFinding> Findings,
    IReadOnlyList<TimelineEntry> Timeline,
    DateTimeOffset? LastCheck,
    DateTimeOffset? OldestEntry)
{
    /// <summary>The most serious finding's severity, or null when nothing was found.</summary>
    public ProblemSeverity? Worst => Findings.Count == 0 ? null : Findings.Max(f => f.Severity);
}
