using System.Windows;
using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.Network;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// Network view. Tells its model each time the view is shown.
/// </summary>
public partial class NetworkPage : Page
{
    public NetworkPage(NetworkViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Runs on every Loaded, so the model hears of each showing, not just the first.
        Loaded += async (_, _) => await viewModel.OnShownAsync();
    }
}
