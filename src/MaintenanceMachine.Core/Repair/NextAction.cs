namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// What to offer after a repair run.
/// </summary>
public enum NextAction
{
    /// <summary>Nothing.</summary>
    None,

    /// <summary>Book a file system fix for the next restart.</summary>
    ScheduleFileSystemFix,

    /// <summary>Restart the computer.</summary>
    Restart,

    /// <summary>Run DISM, then System File Checker.</summary>
    RunDismThenSfc,

    /// <summary>Run the full repair.</summary>
    RunFullRepair,

    /// <summary>Run the repair only.</summary>
    RepairOnly
}
