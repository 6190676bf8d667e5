using MaintenanceMachine.App.ViewModels.DriveHealth;
using MaintenanceMachine.App.ViewModels.Licensing;
using MaintenanceMachine.App.ViewModels.SystemInfo;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Core.SystemInfo;
using MaintenanceMachine.Platform.SystemInfo;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for System info: the Windows reader the page and Check my PC share, the page's view model
/// and the page.
/// </summary>
public static class SystemInfoServiceCollection
{
    /// <summary>
    /// Singletons: the view model is the one the support report in help and feedback reads, so both show the same
    /// read. Its latest-checks lines come from the repair and network stores and the drive health page where the
    /// program has them; its licence line is asked of the licence service each time a report is built.
    /// </summary>
    public static IServiceCollection AddSystemInfo(this IServiceCollection services)
    {
        // The three latest-checks sources use GetService, so a program without repair, network or
        // drive health still builds the view model, with nulls for those. The licence line is a
        // lambda, so the licence service is asked for its status each time a report is built, not
        // once at startup.
        return services
            .AddSingleton<IWindowsQueries, WindowsQueries>()
            .AddSingleton<ISystemInfoSource, SystemInfoReader>()
            .AddSingleton(sp => new SystemInfoViewModel(
                sp.GetRequiredService<ISystemInfoSource>(),
                sp.GetRequiredService<IClipboardService>(),
                sp.GetRequiredService<IFileSaveService>(),
                sp.GetRequiredService<AppNavigator>(),
                sp.GetRequiredService<ILogger<SystemInfoViewModel>>(),
                sp.GetService<ILastRepairStore>(),
                sp.GetService<IStateStore<LastNetworkCheck>>(),
                sp.GetService<DriveHealthViewModel>(),
                licenseState: () => LicenseSummary.WithUpdates(sp.GetRequiredService<ILicenseService>().Status)))
            .AddPages(pages => pages.AddSingleton<SystemInfoPage>());
    }
}
