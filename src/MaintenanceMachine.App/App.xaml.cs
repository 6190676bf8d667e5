using System.Windows;
using MaintenanceMachine.App.Controls;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.Services.Updates;
using MaintenanceMachine.App.ViewModels;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Platform.Repair;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App;

/// <summary>
/// The application. Its assembly carries the version that feedback and the drive health export report.
/// </summary>
public partial class App : System.Windows.Application
{
    private ServiceProvider? _services;
    private InstallerCloseWatch? _installerClose;
    private FreezeDetector? _freeze;
    private UpdateService? _updates;

    /// <summary>
    /// Joins the parts, shows the main window, then starts what runs in the background. The models the update
    /// service and the freeze detector ask from threads of their own are made first, here on the screen thread,
    /// because each keeps the SynchronizationContext it was made on.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DecorativeIcons.Register();
        _services = new ServiceCollection().AddMaintenanceMachine().BuildServiceProvider();
        var logger = _services.GetRequiredService<ILogger<App>>();

        // The window makes the tools' models and the two update models; Check my PC's comes with the home page's.
        var window = _services.GetRequiredService<Views.MainWindow>();
        // Resolved only so the home page's model, and the Check my PC model with it, is built now
        // on the screen thread. The container keeps the singleton, so the returned instance is not
        // needed here.
        _services.GetRequiredService<HomeViewModel>();
        MainWindow = window;
        _installerClose = new InstallerCloseWatch(window);

        var tools = _services.GetRequiredService<WorkingTools>();
        // The busy phrase lists the tools at work when a freeze is described. An empty list joins
        // to an empty string, which the detector reports as "no tools working".
        _freeze = new FreezeDetector(Dispatcher, line => logger.LogWarning("{Freeze}", line), () => string.Join(", ", tools.Names()));
        _freeze.Track(window);
        window.Navigation.Navigated += (_, navigated) => _freeze.NotePage(navigated.Page.GetType().Name);

        // Started by the sign-in task a paused repair scheduled: open on the repair page, where it goes on.
        if (e.Args.Contains(ResumeAtSignIn.Argument))
            _services.GetRequiredService<AppNavigator>().Navigate(typeof(WindowsRepairPage));
        window.Show();

        // Started last, after Show. By now the models it asks for from its own thread already
        // exist on the screen thread.
        _updates = _services.GetRequiredService<UpdateService>();
        _updates.Start();
    }

    /// <summary>
    /// A downloaded update installs as the app closes; then what was started stops. The container disposes the
    /// singletons it made, among them the update service and the licence service.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // This must come before the container is disposed, because disposing the container also
        // disposes the update service.
        _updates?.InstallOnExit();
        _freeze?.Dispose();
        _installerClose?.Dispose();
        _services?.Dispose();
        base.OnExit(e);
    }
}
