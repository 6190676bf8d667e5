/*
 * Gathers the window title and the tool models passed to the constructor, and exposes them as
 * read-only properties for the main window to bind to. The title is fixed and no property changes
 * after construction, so no change notifications are raised.
 */
using MaintenanceMachine.App.ViewModels.Cleanup;
using MaintenanceMachine.App.ViewModels.DriveHealth;
using MaintenanceMachine.App.ViewModels.Network;
using MaintenanceMachine.App.ViewModels.Printers;
using MaintenanceMachine.App.ViewModels.Problems;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.App.ViewModels.Updates;

namespace MaintenanceMachine.App.ViewModels;

/// <summary>Main window model: exposes the window title and the tool models.</summary>
public sealed class MainWindowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Only the update bar model is optional. When it is omitted it defaults to null, and every
    /// other model must be supplied.
    /// </summary>
    public MainWindowViewModel(CleanupViewModel cleanup, DriveHealthViewModel driveHealth,
        WindowsRepairViewModel repair, NetworkViewModel network, PrintersViewModel printers,
        ProblemHistoryViewModel problems, UpdateBarViewModel? updateBar = null)
    {
        Title = "Maintenance Machine";
        Cleanup = cleanup;
        DriveHealth = driveHealth;
        Repair = repair;
        Network = network;
        Printers = printers;
        Problems = problems;
        UpdateBar = updateBar;
    }

    public string Title { get; }
    public CleanupViewModel Cleanup { get; }
    public DriveHealthViewModel DriveHealth { get; }
    public WindowsRepairViewModel Repair { get; }
    public NetworkViewModel Network { get; }
    public PrintersViewModel Printers { get; }
    public ProblemHistoryViewModel Problems { get; }
    /// <summary>
    /// This is null when no update bar model was given, so bindings on it must handle a missing
    /// value.
    /// </summary>
    public UpdateBarViewModel? UpdateBar { get; }
}
