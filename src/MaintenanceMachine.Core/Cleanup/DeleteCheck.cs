namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// Whether a file can be deleted, and if not, why.
/// </summary>
public enum DeleteCheck
{
    /// <summary>
    /// Deletable.
    /// </summary>
    Deletable,

    /// <summary>
    /// In use: a program still has it open.
    /// </summary>
    InUse,

    /// <summary>
    /// Access denied.
    /// </summary>
    AccessDenied,

    /// <summary>
    /// It is no longer there.
    /// </summary>
    Missing
}
