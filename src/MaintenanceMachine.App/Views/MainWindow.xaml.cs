using System.Windows;
using System.Windows.Threading;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels;
using MaintenanceMachine.App.ViewModels.Updates;
using MaintenanceMachine.App.Views.Pages;

namespace MaintenanceMachine.App.Views;

/// <summary>
/// The main window: the sidebar of tools and help, the page picked, and the update bar above it. Pages are made by
/// the container as they are opened, so each gets its one view model.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(MainWindowViewModel viewModel, UpdatesViewModel updates, AppNavigator navigator, IServiceProvider services)
    {
        // The DataContext is set before InitializeComponent, so bindings made while the XAML loads
        // already find the model.
        DataContext = viewModel;
        InitializeComponent();

        // Navigation gets the container before the navigator is attached or any page is opened, so
        // pages can be built with their view models.
        Navigation.SetServiceProvider(services);
        navigator.Attach(Navigation);

        // No payment link is among these sources, so renewing leads to the licence page, where a key is entered.
        updates.RenewRequested += (_, _) => navigator.Navigate(typeof(LicensePage));

        // The restart gate is asked again every second, so the Restart buttons and the reason beside them stay true.
        var refresh = new DispatcherTimer { Interval = UpdateRestartGate.RefreshEvery };
        // The timer runs on the window's dispatcher thread, so Refresh can update bound state
        // directly.
        refresh.Tick += (_, _) => updates.Gate.Refresh();
        refresh.Start();

        // The home page opens last, after navigation is fully wired.
        navigator.Navigate(typeof(HomePage));
    }
}
