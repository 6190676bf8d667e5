using System.Windows;
using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.Problems;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// Problem history view. Loads its entries each time the view is shown.
/// </summary>
public partial class ProblemHistoryPage : Page
{
    public ProblemHistoryPage(ProblemHistoryViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Entries reload on every Loaded, so returning to the page picks up problems recorded
        // since.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
