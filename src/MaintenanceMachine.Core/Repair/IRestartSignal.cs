namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Whether Windows has asked for a restart to finish something.
/// </summary>
public interface IRestartSignal
{
    /// <summary>
    /// True if one is waiting.
    /// </summary>
    bool IsRestartPending();
}
