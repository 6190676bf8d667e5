namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// How long each part of a repair has taken to run - measured, rather than
/// curated, so the estimate improves as it is used.
/// </summary>
public interface IRepairHistory
{
    /// <summary>
    /// How long the last finished run of this step and mode took, or null if it
    /// has not run on this computer yet.
    /// </summary>
    TimeSpan? LastDuration(RepairStepKind kind, RepairMode mode);

    /// <summary>
    /// Records a run of this step and mode, replacing the last.
    /// </summary>
    void Record(RepairStepKind kind, RepairMode mode, TimeSpan duration);
}
