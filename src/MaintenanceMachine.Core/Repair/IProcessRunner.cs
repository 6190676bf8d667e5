namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Runs a program and reads what it writes.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Runs the command, handing what it writes to <paramref name="onOutput"/> as
    /// it goes, and returns its exit code when it exits.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="onOutput">Called with each chunk as it is written, carriage returns and line feeds kept.</param>
    /// <param name="cancellationToken">Stops it.</param>
    Task<int> RunAsync(ToolCommand command, Action<string> onOutput, CancellationToken cancellationToken);
}
