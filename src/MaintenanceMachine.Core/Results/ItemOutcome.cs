namespace MaintenanceMachine.Core.Results;

/// <summary>
/// How a single item inside an operation ended.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Skipped"/> is a real outcome, not a non-event: left in place
/// deliberately, and never treated as an error.
/// </para>
/// </remarks>
public enum ItemOutcome
{
    /// <summary>
    /// Done.
    /// </summary>
    Succeeded,

    /// <summary>
    /// Left alone, deliberately.
    /// </summary>
    Skipped,

    /// <summary>
    /// Tried and could not.
    /// </summary>
    Failed
}
