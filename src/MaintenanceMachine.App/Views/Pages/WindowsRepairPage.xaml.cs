using System.Windows;
using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.HealthCheck;
using MaintenanceMachine.App.ViewModels.Repair;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// The Windows file repair view. Refreshes the last run's outcome each time the view is shown.
/// </summary>
public partial class WindowsRepairPage : Page
{
    public WindowsRepairPage(WindowsRepairViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Runs on every Loaded, so a repair that finished while the page was away shows on return.
        Loaded += (_, _) => viewModel.RefreshLastRun();
    }
}
