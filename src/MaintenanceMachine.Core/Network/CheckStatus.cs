namespace MaintenanceMachine.Core.Network;

/// <summary>
/// How one network check is getting on.
/// </summary>
public enum CheckStatus
{
    /// <summary>
    /// Nothing has been checked yet.
    /// </summary>
    Waiting,

    /// <summary>
    /// This check is being done right now.
    /// </summary>
    Running,

    /// <summary>
    /// It worked.
    /// </summary>
    Passed,

    /// <summary>
    /// It worked, but not properly.
    /// </summary>
    Warning,

    /// <summary>
    /// It did not work.
    /// </summary>
    Failed,

    /// <summary>
    /// Skipped - an earlier check already failed, so doing this one would only
    /// add a second problem saying the same thing.
    /// </summary>
    Skipped
}
