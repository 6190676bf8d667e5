namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Whether a run only checks, or also repairs.
/// </summary>
public enum RepairMode
{
    /// <summary>Checks only.</summary>
    CheckOnly,

    /// <summary>Checks and repairs.</summary>
    Repair
}
