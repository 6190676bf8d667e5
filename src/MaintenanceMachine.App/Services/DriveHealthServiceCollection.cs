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
        // One SmartReader for the whole run, and everything that asks for IDriveHealthSource gets
        // that same instance.
        return services
            .AddSingleton<IDriveHealthSource, SmartReader>()
            .AddSingleton<DriveHealthScanner>()
            .AddSingleton<DriveHealthViewModel>()
            .AddPages(pages => pages.AddSingleton<DriveHealthPage>());
    }
}
