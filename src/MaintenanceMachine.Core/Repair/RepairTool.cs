namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// A Windows tool a repair runs.
/// </summary>
public enum RepairTool
{
    /// <summary>chkdsk.</summary>
    Chkdsk,

    /// <summary>DISM.</summary>
    Dism,

    /// <summary>System File Checker.</summary>
    Sfc
}
