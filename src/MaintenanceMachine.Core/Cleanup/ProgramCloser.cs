namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// Closing a program the way its author expects.
/// </summary>
public static class ProgramCloser
{
    /// <summary>
    /// How long a program has to put its files away.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Asks the programs to close, and if they will not, stops their background
    /// processes.
    /// </summary>
    /// <param name="processes">How programs are found and closed.</param>
    /// <param name="processNames">The programs' process names.</param>
    /// <param name="timeout">How long each step may wait.</param>
    /// <returns>True if none of them are left running.</returns>
    /// <remarks>
    /// <para>
    /// <b>What is stopped is a background process only.</b> A program that still
    /// has a visible window is left alone.
    /// </para>
    /// </remarks>
    public static bool CloseNormally(
        this IProcessInspector processes,
        IReadOnlyList<string> processNames,
        TimeSpan timeout) =>
        // A user's work wins over a cleanup: background processes are stopped
        // only after the ask, and only while nothing of the program has a window.
        processes.RequestClose(processNames, timeout)
        || (!processes.HasVisibleWindows(processNames)
            && processes.StopBackgroundOnly(processNames, timeout));
}
