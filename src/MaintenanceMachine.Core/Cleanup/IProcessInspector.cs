namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// How cleanup learns whether a program is running, and asks one to close.
/// </summary>
public interface IProcessInspector
{
    /// <summary>
    /// True if anything runs under any of these names.
    /// </summary>
    bool IsAnyRunning(IEnumerable<string> processNames);

    /// <summary>
    /// Asks the programs to close the way the user would, and waits for it -
    /// returning true once nothing runs any more.
    /// </summary>
    bool RequestClose(IEnumerable<string> processNames, TimeSpan timeout);

    /// <summary>
    /// True if any of these programs has a window the user can see.
    /// </summary>
    bool HasVisibleWindows(IEnumerable<string> processNames);

    /// <summary>
    /// Stops a program's background processes, and only those.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>True when nothing is left running afterwards.</b>
    /// </para>
    /// </remarks>
    bool StopBackgroundOnly(IEnumerable<string> processNames, TimeSpan timeout);
}
