namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Whether this computer and the person asking are fit to repair.
/// </summary>
public interface IRepairEnvironment
{
    /// <summary>
    /// Checks it now.
    /// </summary>
    RepairEnvironment Check();
}
