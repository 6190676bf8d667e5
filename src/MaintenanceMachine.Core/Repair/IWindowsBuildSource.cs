namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Which Windows this computer runs.
/// </summary>
public interface IWindowsBuildSource
{
    /// <summary>
    /// The Windows here.
    /// </summary>
    WindowsBuild Current();
}
