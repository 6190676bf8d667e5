using System.Windows;
using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.Printers;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// Printers view. While the printer list is showing, it refreshes each time the view is shown.
/// </summary>
public partial class PrintersPage : Page
{
    public PrintersPage(PrintersViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (_, _) =>
        {
            // Only the list state refreshes; any other state the model is in is left as it is.
            if (viewModel.IsList)
                await viewModel.RefreshAsync();
        };
    }
}
