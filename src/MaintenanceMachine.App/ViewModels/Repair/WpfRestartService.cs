using System.Windows;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.Platform.Restart;

namespace MaintenanceMachine.App.ViewModels.Repair;

/// <summary>
/// Asks the user to confirm a restart, giving the reason, and restarts when they agree.
/// </summary>
public interface IRestartService
{
    Task<bool> ConfirmAndRestartAsync(string reason);
}

/// <summary>
/// The restart the pages offer: a yes/no box first, because a restart closes every program and
/// the person may have unsaved work, then Windows' own restart.
/// </summary>
public sealed class WpfRestartService(IConfirmService confirm) : IRestartService
{
    /// <returns>True when Windows accepted the restart; false when the person said no or Windows
    /// refused.</returns>
    public async Task<bool> ConfirmAndRestartAsync(string reason)
    {
        // The reason goes in the middle of the sentence, after "restart now", so it has to read as
        // a continuation of that sentence.
        var yes = await confirm.ConfirmAsync(
            "Restart your PC?",
            $"Windows will restart now {reason}. Save your work and close your programs first.",
            "Restart now",
            "Not now");
        // The && stops here on a no, so Windows is asked to restart only after the person agrees;
        // a no returns false without touching Windows.
        return yes && WindowsRestart.Now();
    }
}
