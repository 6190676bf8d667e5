namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// About a single fix.
/// </summary>
public enum ApplyStatus
{
    /// <summary>
    /// It worked.
    /// </summary>
    Done,

    /// <summary>
    /// It was left alone.
    /// </summary>
    Skipped,

    /// <summary>
    /// It could not be done.
    /// </summary>
    Failed
}
