using System.Windows;
using MaintenanceMachine;
using MaintenanceMachine.App.Support;
using MaintenanceMachine.Licensing;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// The one place the app asks "may the user run this?".
/// </summary>
public interface ILicenseGate
{
    /// <returns>True if the user may proceed; false if they backed out.</returns>
    Task<bool> EnsureUnlockedAsync(string fix);
}
