namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// What cleanup knows about past runs.
/// </summary>
public interface ICleanupHistory
{
    /// <summary>
    /// True if this file was refused before and has not changed since.
    /// </summary>
    bool WasRefused(string path, long length, DateTime lastWriteTimeUtc);

    /// <summary>
    /// Records a file the user refused.
    /// </summary>
    void RecordRefused(string path, long length, DateTime lastWriteTimeUtc);

    /// <summary>
    /// Writes it back.
    /// </summary>
    void Save();
}
