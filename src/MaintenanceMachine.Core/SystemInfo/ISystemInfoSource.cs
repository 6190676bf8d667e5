namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// Reads what this computer is.
/// </summary>
public interface ISystemInfoSource
{
    /// <summary>
    /// The snapshot right now.
    /// </summary>
    SystemSnapshot Read();
}
