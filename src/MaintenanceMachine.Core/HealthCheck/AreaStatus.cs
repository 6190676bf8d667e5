namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// How one area of the computer is doing.
/// </summary>
public enum AreaStatus
{
    /// <summary>
    /// Not checked yet.
    /// </summary>
    Waiting,

    /// <summary>
    /// Being checked now.
    /// </summary>
    Checking,

    /// <summary>
    /// Nothing found.
    /// </summary>
    Good,

    /// <summary>
    /// Something, for the user to decide.
    /// </summary>
    NeedsAttention,

    /// <summary>
    /// Something serious.
    /// </summary>
    ActNow,

    /// <summary>
    /// The area could not be checked, and that is not the same thing as
    /// finding nothing.
    /// </summary>
    CouldNotCheck
}
