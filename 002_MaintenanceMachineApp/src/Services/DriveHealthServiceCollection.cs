using System.Runtime.CompilerServices;
using MaintenanceMachine.App.ViewModels.DriveHealth;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.Platform.DriveHealth;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for Drive health: the Windows reader, the scanner the page and Check my PC share, the
/// page's view model and the page.
/// </summary>
public static class DriveHealthServiceCollection
{
    /// <summary>
    /// Singletons: the view model keeps the last read's cards across pages, and the support report
    /// reads them from the same instance.
    /// </summary>
    public static IServiceCollection AddDriveHealth(this IServiceCollection services)
    {
        services
            .AddSingleton<IDriveHealthSource, SmartReader>()
            .AddSingleton<DriveHealthScanner>()
            .AddSingleton<DriveHealthViewModel>();

        // WPF exists only on Windows: elsewhere (the tests) the page's type cannot even be loaded, so it is
        // registered from a method of its own that is only compiled where it runs.
        return OperatingSystem.IsWindows() ? AddPage(services) : services;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static IServiceCollection AddPage(IServiceCollection services) => services.AddSingleton<DriveHealthPage>();
}
