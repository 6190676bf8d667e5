namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// How serious a problem is.
/// </summary>
public enum ProblemSeverity
{
    /// <summary>
    /// Kept, not shown on its own.
    /// </summary>
    Note,

    /// <summary>
    /// Something the user may want to look at.
    /// </summary>
    NeedsAttention,

    /// <summary>
    /// Something that needs doing.
    /// </summary>
    ActNow
}
