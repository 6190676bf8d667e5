namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// The files System File Checker keeps finding damaged.
/// </summary>
public interface IRecurringSfcFiles
{
    /// <summary>
    /// The files recorded.
    /// </summary>
    IReadOnlyList<string> Load();

    /// <summary>
    /// Writes the files.
    /// </summary>
    void Save(IReadOnlyList<string> files);
}
