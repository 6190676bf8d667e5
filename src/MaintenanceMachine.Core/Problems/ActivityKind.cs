namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// Which of the things Check My PC does, for one entry in the timeline.
/// </summary>
public enum ActivityKind
{
    /// <summary>
    /// A Check My PC check ran.
    /// </summary>
    CheckMyPc = 1000,

    /// <summary>
    /// System File Repair ran.
    /// </summary>
    WindowsRepair = 2000,

    /// <summary>
    /// The check of Windows.
    /// </summary>
    WindowsCheck = 2001,

    /// <summary>
    /// A disk check was booked for the next restart.
    /// </summary>
    ChkdskScheduled = 2002,

    /// <summary>
    /// Cleanup.
    /// </summary>
    JunkCleanup = 3000,

    /// <summary>
    /// A network fix that changed something.
    /// </summary>
    NetworkFix = 4000,

    /// <summary>
    /// A full network reset - it needs a restart to take effect.
    /// </summary>
    NetworkReset = 4001,

    /// <summary>
    /// Ran a printer fix.
    /// </summary>
    PrinterFix = 5000,

    /// <summary>
    /// Cleared the whole print queue, and the spool files behind it.
    /// </summary>
    PrintQueueDeepClean = 5001,

    /// <summary>
    /// A printer was removed.
    /// </summary>
    PrinterRemoved = 5002
}
