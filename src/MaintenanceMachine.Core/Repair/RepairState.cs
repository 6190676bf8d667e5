namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// A repair that paused because Windows was waiting for a restart.
/// Remaining holds the first-pass steps that reported they were waiting
/// for that restart.
/// </summary>
public sealed record PendingRepair(
    DateTimeOffset PausedAt,
    IReadOnlyList<RepairStep> Remaining)
{
    /// <summary>How long a restart request stays worth resuming.</summary>
    public static readonly TimeSpan ExpiresAfter = TimeSpan.FromDays(7);

    /// <summary>
    /// Strictly greater: a pause exactly seven days old still counts as current.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now - PausedAt > ExpiresAfter;

    /// <summary>
    /// True when Windows has been restarted since the repair stopped.
    /// </summary>
    public bool RestartedSince(DateTimeOffset lastBoot) => lastBoot > PausedAt;

    /// <summary>
    /// Distinct, so two SFC steps name the tool once; DISM and SFC steps give "DISM and SFC".
    /// </summary>
    public string RemainingTools =>
        string.Join(" and ", Remaining.Select(s => s.ToolName).Distinct());

    /// <summary>
    /// The steps to run again, or null when nothing needed the restart.
    /// </summary>
    public static PendingRepair? From(IReadOnlyList<StepResult> results, DateTimeOffset pausedAt)
    {
        // Second-pass steps are left out, since the runner adds them again only after a first pass
        // repairs something.
        var remaining = results
            .Where(r => r.Outcome.Status == StepStatus.WaitingForRestart && !r.Step.IsSecondPass)
            .Select(r => r.Step)
            .ToList();
        return remaining.Count == 0 ? null : new PendingRepair(pausedAt, remaining);
    }
}
