using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.Cleanup;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// Junk cleanup: scan, review the categories and clean the ticked ones. Everything it shows comes from its model.
/// </summary>
public partial class CleanupPage : Page
{
    public CleanupPage(CleanupViewModel viewModel)
    {
        // Setting the model before InitializeComponent lets bindings resolve as the XAML loads.
        DataContext = viewModel;
        InitializeComponent();
    }
}
