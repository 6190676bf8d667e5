namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// Something the check offers to do.
/// </summary>
public enum HealthFixKind
{
    /// <summary>
    /// Deletes the files the user agreed to.
    /// </summary>
    CleanJunk,

    /// <summary>
    /// Fixes printing on the computer.
    /// </summary>
    FixPrinter,

    /// <summary>
    /// The network has something wrong with it.
    /// </summary>
    FixNetwork,

    /// <summary>
    /// Windows has something wrong with it.
    /// </summary>
    RepairWindows,

    /// <summary>
    /// A restart is waiting.
    /// </summary>
    Restart
}
