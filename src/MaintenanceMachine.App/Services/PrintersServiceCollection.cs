using MaintenanceMachine.App.ViewModels.Printers;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Core.HealthCheck;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Platform.Printers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for Printers: the Windows printer system, the printer history and ignored-printers stores that
/// Check my PC reads too, the fix runner and history they share, the page's view model and the page.
/// </summary>
public static class PrintersServiceCollection
{
    /// <summary>
    /// Singletons: one history behind one file, so a printer the page checks and one Check my PC checks are
    /// remembered in the same place; the view model keeps its check across pages. The licence gate and the activity
    /// log are required, so no printer fix runs ungated or unrecorded.
    /// </summary>
    public static IServiceCollection AddPrinters(this IServiceCollection services)
    {
        // The view model is built by hand so each dependency's strictness is explicit.
        // TimeProvider comes from GetService and may be null. The confirm service, activity log
        // and licence gate come from GetRequiredService, so resolving the view model throws if any
        // of them is unregistered.
        return services
            .AddSingleton<IPrinterSystem, PrinterSystem>()
            .AddSingleton<IStateStore<PrinterHistoryData>, PrinterHistoryStore>()
            .AddSingleton<IStateStore<IgnoredPrinters>, IgnoredPrintersStore>()
            .AddSingleton<PrinterHistory>()
            .AddSingleton<PrinterFixRunner>()
            .AddSingleton(sp => new PrintersViewModel(
                sp.GetRequiredService<IPrinterSystem>(),
                sp.GetRequiredService<PrinterFixRunner>(),
                sp.GetRequiredService<IConfirmService>(),
                sp.GetRequiredService<ILogger<PrintersViewModel>>(),
                sp.GetRequiredService<PrinterHistory>(),
                sp.GetService<TimeProvider>(),
                sp.GetRequiredService<IActivityLog>(),
                sp.GetRequiredService<ILicenseGate>()))
            .AddPages(pages => pages.AddSingleton<PrintersPage>());
    }
}
