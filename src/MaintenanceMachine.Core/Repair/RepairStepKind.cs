namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// One step of a repair.
/// </summary>
public enum RepairStepKind
{
    /// <summary>Creating a restore point.</summary>
    RestorePoint,

    /// <summary>Checking the drive.</summary>
    Chkdsk,

    /// <summary>DISM.</summary>
    Dism,

    /// <summary>System File Checker.</summary>
    Sfc
}
