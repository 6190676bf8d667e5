namespace MaintenanceMachine.Core.Network;

/// <summary>
/// Keeps what a DNS change replaced, so it can be put back.
/// </summary>
public interface IDnsUndoStore
{
    /// <summary>
    /// The record, or null when no DNS change is waiting to be undone.
    /// </summary>
    DnsUndo? Load();

    /// <summary>
    /// Writes the record.
    /// </summary>
    void Save(DnsUndo undo);

    /// <summary>
    /// Removes it.
    /// </summary>
    void Clear();
}
