using MaintenanceMachine.App.Services.Updates;
using MaintenanceMachine.App.ViewModels;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.App.Views;
using MaintenanceMachine.App.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// The program's composition root: what the app itself provides, every area's registration, the main window and
/// the home page. The start builds its container from this, and so does the test that checks the joins.
/// </summary>
public static class AppServiceCollection
{
    /// <summary>
    /// Singletons throughout. The app-level services (logging, navigation, confirmations, links, the restart, the
    /// clipboard, saving a file) are registered here once; each area registers its own parts and the shared
    /// services it introduces, and relies on these.
    /// </summary>
    public static IServiceCollection AddMaintenanceMachine(this IServiceCollection services)
    {
        // All registrations are singletons. If an area registers a type already registered here,
        // its registration wins when a single instance is resolved, since the last registration of
        // a type is the one returned.
        return services
            .AddLogging(logging =>
            {
                logging.AddDebug();

                // The Debug provider writes only under a debugger: warnings and errors (a freeze, a failure) also go to
                // Windows' Application log, under the provider's default source, which needs no rights to write.
                if (OperatingSystem.IsWindows())
                {
                    // The event-log provider works only on Windows. The check also satisfies the
                    // platform-compatibility analyzer.
                    logging.AddEventLog(settings => settings.Filter = (_, level) => level >= LogLevel.Warning);
                }
            })
            .AddSingleton<AppNavigator>()
            .AddSingleton<IConfirmService, ConfirmService>()
            .AddSingleton<IUrlOpener, UrlLauncher>()
            .AddSingleton<IRestartService, WpfRestartService>()
            .AddSingleton<IClipboardService, ClipboardService>()
            .AddSingleton<IFileSaveService, FileSaveService>()
            .AddLicensing()
            .AddWindowsRepair()
            .AddCleanup()
            .AddDriveHealth()
            .AddNetwork()
            .AddPrinters()
            .AddProblemHistory()
            .AddSystemInfo()
            .AddHelpAndFeedback()
            .AddUpdates()
            .AddHealthCheck()
            .AddSingleton<MainWindowViewModel>()
            .AddSingleton<HomeViewModel>()
            .AddPages(pages => pages.AddSingleton<MainWindow>().AddSingleton<HomePage>());
    }
}
