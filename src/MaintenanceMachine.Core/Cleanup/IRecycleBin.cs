namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// The recycle bin, across every drive.
/// </summary>
public interface IRecycleBin
{
    /// <summary>
    /// How much it holds: the space used, and the number of items.
    /// </summary>
    (long Bytes, long Items) Query();

    /// <summary>
    /// Empties it.
    /// </summary>
    void Empty();
}
