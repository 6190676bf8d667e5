using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.Updates;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// The updates page: the version running, a check on demand, the download's progress, and the restart or the
/// renewal the update waits for.
/// </summary>
public partial class UpdatesPage : Page
{
    public UpdatesPage(UpdatesViewModel viewModel)
    {
        // The DataContext is set first, so the bindings built by InitializeComponent already see
        // the view model.
        DataContext = viewModel;
        InitializeComponent();
    }
}
