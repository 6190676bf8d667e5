using MaintenanceMachine.App.ViewModels.Updates;
using MaintenanceMachine.App.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services.Updates;

/// <summary>Where the update pipeline is registered in the DI container.</summary>
public static class UpdateServiceCollection
{
    public static IServiceCollection AddUpdates(this IServiceCollection services)
    {
        services.AddSingleton<IUpdateEntitlement, LicenseUpdateEntitlement>();
        // The feed is resolved once, when the updater is first built. A later change to the
        // variable takes effect only after the program restarts.
        services.AddSingleton<IAppUpdater>(_ => new VelopackAppUpdater(UpdateFeed.Resolve()));

        // Checks the feed daily (the first check a minute after startup), downloads a new version
        // in the background, and closes into the installer when the user chooses it (the
        // updates page's "Restart now", or as the app closes). Nothing here opens a
        // window of its own: the page and the bar ask for the status.
        services.AddSingleton(sp =>
        {
            // The busy tools are asked for through a lambda at each check, so building the update
            // service builds neither WorkingTools nor any tool view model.
            return new UpdateService(
                sp.GetRequiredService<IAppUpdater>(),
                sp.GetRequiredService<IUpdateEntitlement>(),
                () => sp.GetRequiredService<WorkingTools>().Names(),
                CloseMainWindow,
                sp.GetRequiredService<ILogger<UpdateService>>());
        });
        services.AddSingleton(sp => new UpdateRestartGate(() => sp.GetRequiredService<WorkingTools>().Names()));
        services.AddSingleton<UpdatesViewModel>();
        services.AddSingleton<UpdateBarViewModel>();
        services.AddSingleton<WorkingTools>();
        services.AddPages(pages => pages.AddSingleton<UpdatesPage>());

        return services;
    }

    /// <summary>
    /// Closes the main window on the UI thread so the app shuts down cleanly before the updater
    /// takes over. A no-op outside WPF (so it's safe from a background task or in a test).
    /// </summary>
    private static void CloseMainWindow()
    {
        var app = System.Windows.Application.Current;
        if (app is null) return;

        // BeginInvoke queues the close on the UI thread and returns at once, so a caller on a
        // background thread isn't blocked. Without a main window, Shutdown ends the app instead.
        app.Dispatcher.BeginInvoke(() =>
        {
            if (app.MainWindow is { } window) window.Close();
            else app.Shutdown();
        });
    }
}
