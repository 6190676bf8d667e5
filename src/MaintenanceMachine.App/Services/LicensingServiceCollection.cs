using MaintenanceMachine.App.ViewModels.Licensing;
using MaintenanceMachine.App.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for the licence: the service, the gate every fix asks, and the licence page.
/// </summary>
public static class LicensingServiceCollection
{
    /// <summary>
    /// Singletons. The gate is always registered: a fix handed no gate would run unlicensed.
    /// </summary>
    public static IServiceCollection AddLicensing(this IServiceCollection services)
    {
        // The gate gets the screen as a callback, so the screen is resolved only when a fix first
        // needs it. LicensePage is a single instance, which is why LicenseScreen detaches it after
        // each showing.
        return services
            .AddSingleton<ILicenseService>(_ => new LicenseService(LicenseService.ProductConfig()))
            .AddSingleton<ILicenseScreen, LicenseScreen>()
            .AddSingleton<ILicenseGate>(sp => new LicenseGate(
                sp.GetRequiredService<ILicenseService>(),
                () => sp.GetRequiredService<ILicenseScreen>().ShowAsync(),
                sp.GetRequiredService<ILogger<LicenseGate>>()))
            .AddSingleton<LicenseViewModel>()
            .AddPages(pages => pages.AddSingleton<LicensePage>());
    }
}
