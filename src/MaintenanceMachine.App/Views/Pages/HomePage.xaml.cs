using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// The home page: which Windows this is and with what rights the app runs, the licence line, a shortcut to each tool
/// and Check my PC.
/// </summary>
public partial class HomePage : Page
{
    public HomePage(HomeViewModel viewModel)
    {
        // The DataContext is set before InitializeComponent, so bindings resolve against the view
        // model from the start.
        DataContext = viewModel;
        InitializeComponent();
    }
}
