using System.Windows;
using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.Licensing;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// The license page. Refreshes its model each time it is shown.
/// </summary>
public partial class LicensePage : Page
{
    public LicensePage(LicenseViewModel viewModel)
    {
        // The model is set before InitializeComponent so bindings resolve against it when the XAML
        // is built.
        DataContext = viewModel;
        InitializeComponent();

        // Loaded fires each time the page is shown again, not only the first time.
        Loaded += (_, _) => viewModel.Refresh();
    }
}
