namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// What to offer the user about an insight.
/// </summary>
public enum InsightAction
{
    /// <summary>
    /// Nothing to offer.
    /// </summary>
    None,

    /// <summary>
    /// Open Cleanup.
    /// </summary>
    OpenCleanup
}
