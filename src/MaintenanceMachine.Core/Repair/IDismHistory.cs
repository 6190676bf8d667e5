namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// What DISM left behind, run after run.
/// </summary>
public interface IDismHistory
{
    /// <summary>
    /// Every count recorded - empty if there has never been one.
    /// </summary>
    IReadOnlyList<DismCount> Load();

    /// <summary>
    /// Adds one count.
    /// </summary>
    void Record(DismCount count);
}
