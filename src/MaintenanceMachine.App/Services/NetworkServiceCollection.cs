using MaintenanceMachine.App.ViewModels.Network;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for the network page: the Windows probe and fixer, the fix runner, the stores, the view
/// model and its page. Relies on AddWindowsRepair's process runner, restore point, activity log and boot
/// clock, and on the licence gate.
/// </summary>
public static class NetworkServiceCollection
{
    /// <summary>
    /// Singletons: the DNS undo record and the last check are the ones Check my PC and System info read,
    /// and the view model keeps its check across pages. The licence gate is required, so no fix runs ungated.
    /// </summary>
    public static IServiceCollection AddNetwork(this IServiceCollection services)
    {
        // The probe and the fixer are single instances, shared by the runner and the view model.
        services.AddSingleton<INetworkProbe, NetworkProbe>();
        services.AddSingleton<INetworkFixer, NetworkFixer>();
        services.AddSingleton<IDnsUndoStore, DnsUndoStore>();
        // The same store instance that Check my PC's NetworkArea is given, so both read and write
        // through one object.
        services.AddSingleton<IStateStore<LastNetworkCheck>, LastNetworkCheckStore>();
        services.AddSingleton<IStateStore<PendingNetworkCheck>, PendingNetworkCheckStore>();
        // One runner, shared with Check my PC's NetworkArea: a fix started from either place goes
        // through the same instance.
        services.AddSingleton(sp => new NetworkFixRunner(
            sp.GetRequiredService<INetworkProbe>(),
            sp.GetRequiredService<INetworkFixer>(),
            sp.GetRequiredService<IDnsUndoStore>(),
            sp.GetRequiredService<IRestorePoint>(),
            sp.GetService<TimeProvider>()));
        // A singleton, so leaving the page and coming back finds the same check.
        services.AddSingleton(sp => new NetworkViewModel(
            sp.GetRequiredService<INetworkProbe>(),
            sp.GetRequiredService<NetworkFixRunner>(),
            sp.GetRequiredService<IDnsUndoStore>(),
            sp.GetRequiredService<IStateStore<LastNetworkCheck>>(),
            sp.GetRequiredService<IStateStore<PendingNetworkCheck>>(),
            sp.GetRequiredService<IBootClock>(),
            sp.GetRequiredService<IRestartService>(),
            sp.GetRequiredService<ILogger<NetworkViewModel>>(),
            sp.GetService<TimeProvider>(),
            sp.GetRequiredService<IActivityLog>(),
            sp.GetRequiredService<ILicenseGate>()));

        return services.AddPages(pages => pages.AddSingleton<NetworkPage>());
    }
}
