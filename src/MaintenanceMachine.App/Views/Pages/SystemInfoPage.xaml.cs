using System.Windows;
using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.SystemInfo;

namespace MaintenanceMachine.App.Views.Pages;
/// <summary>
/// System status view. Loads its figures each time the view is shown.
/// </summary>
public partial class SystemInfoPage : Page
{
    public SystemInfoPage(SystemInfoViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Runs on every Loaded, so the figures are read again on each visit.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
