using System.Windows;
using MaintenanceMachine.Platform.Restart;

namespace MaintenanceMachine.App.ViewModels.Repair;

/// <summary>
/// Asks the user to confirm a restart, giving the reason, and restarts when they agree.
/// </summary>
public interface IRestartService
{
    Task<bool> ConfirmAndRestartAsync(string reason);
}
