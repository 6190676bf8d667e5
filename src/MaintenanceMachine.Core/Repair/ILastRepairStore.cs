namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// The record of the last finished repair run.
/// </summary>
public interface ILastRepairStore
{
    /// <summary>
    /// The record, or null when no run has finished yet.
    /// </summary>
    LastRepairRun? Load();

    /// <summary>
    /// Writes the record.
    /// </summary>
    void Save(LastRepairRun run);
}
