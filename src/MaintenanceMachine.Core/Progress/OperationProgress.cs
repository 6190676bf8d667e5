namespace MaintenanceMachine.Core.Progress;

/// <summary>
/// One snapshot of a step's progress. Every field except <paramref name="Stage"/> is optional:
/// not every tool reports a percentage, and an honest indeterminate bar beats a fabricated one.
/// </summary>
public sealed record OperationProgress(
    string Stage,
    double? Percent = null,
    string? Detail = null,
    string? Guidance = null,
    string? StepLabel = null,
    string? TimeRemaining = null);
