namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// The record of a repair that is waiting for a restart.
/// </summary>
public interface IPendingRepairStore
{
    /// <summary>
    /// The record, or null when no repair is waiting.
    /// </summary>
    PendingRepair? Load();

    /// <summary>
    /// Writes the record.
    /// </summary>
    void Save(PendingRepair pending);

    /// <summary>
    /// Removes it.
    /// </summary>
    void Clear();
}
