namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// One area of the computer the check looks at.
/// </summary>
public enum HealthArea
{
    /// <summary>
    /// Space the computer no longer needs.
    /// </summary>
    Junk,

    /// <summary>
    /// Whether the hard drive is healthy.
    /// </summary>
    Drives,

    /// <summary>
    /// Windows itself.
    /// </summary>
    Windows,

    /// <summary>
    /// Problems Windows has recorded.
    /// </summary>
    Problems,

    /// <summary>
    /// Network.
    /// </summary>
    Network,

    /// <summary>
    /// The printers.
    /// </summary>
    Printers,

    /// <summary>
    /// A restart that is waiting.
    /// </summary>
    System
}
