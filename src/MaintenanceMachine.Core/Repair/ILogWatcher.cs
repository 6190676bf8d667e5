namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Reads a plain text log as it grows - CBS and DISM write one line per action
/// while they run.
/// </summary>
public interface ILogWatcher
{
    /// <summary>
    /// The size of the current file, or zero if it is not there - the position to
    /// read from once something starts.
    /// </summary>
    long Mark(string path);

    /// <summary>
    /// Everything written after <paramref name="mark"/>, decoded.
    /// </summary>
    string ReadSince(string path, long mark);
}
