using System.Runtime.CompilerServices;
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
        services
            .AddSingleton<ILicenseService>(_ => new LicenseService(LicenseService.ProductConfig()))
            .AddSingleton<ILicenseScreen, LicenseScreen>()
            .AddSingleton<ILicenseGate>(sp => new LicenseGate(
                sp.GetRequiredService<ILicenseService>(),
                () => sp.GetRequiredService<ILicenseScreen>().ShowAsync(),
                sp.GetRequiredService<ILogger<LicenseGate>>()))
            .AddSingleton<LicenseViewModel>();

        // The page is a WPF type, and naming it loads WPF, which only Windows has: kept in a method of its
        // own, the tests on Linux register the rest of the licence without it.
        if (OperatingSystem.IsWindows()) AddPage(services);
        return services;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddPage(IServiceCollection services) => services.AddSingleton<LicensePage>();
}
