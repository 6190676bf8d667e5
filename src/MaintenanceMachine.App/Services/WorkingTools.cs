using MaintenanceMachine.App.ViewModels.Cleanup;
using MaintenanceMachine.App.ViewModels.DriveHealth;
using MaintenanceMachine.App.ViewModels.HealthCheck;
using MaintenanceMachine.App.ViewModels.Network;
using MaintenanceMachine.App.ViewModels.Printers;
using MaintenanceMachine.App.ViewModels.Repair;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// The tools at work right now, by name, so that restarting into an update never cuts a check or a fix short and
/// can say what to finish first. Each tool's view model is looked up when the question is asked, not when this is
/// made: nothing here ties the tools to the update service that asks, and a tool the program doesn't hold is idle.
/// </summary>
public sealed class WorkingTools(IServiceProvider services)
{
    /// <summary>Each tool, and when its view model is busy. A new tool is one more line.</summary>
    private static readonly Func<IServiceProvider, string?>[] Tools =
    [
        Tool<CleanupViewModel>("Cleanup", vm => vm.IsBusy || vm.IsClosingPrograms),
        Tool<DriveHealthViewModel>("Drive health", vm => vm.IsBusy),
        Tool<WindowsRepairViewModel>("Windows repair", vm => vm.IsBusy),
        Tool<NetworkViewModel>("Network", vm => vm.IsBusy),
        Tool<PrintersViewModel>("Printers", vm => vm.IsBusy),
        Tool<HealthCheckViewModel>("Check my PC", vm => vm.IsBusy),
    ];

    /// <summary>The names of the tools at work; empty when none is.</summary>
    public IReadOnlyList<string> Names() => [.. Tools.Select(tool => tool(services)).OfType<string>()];

    /// <summary>
    /// GetService rather than GetRequiredService: a tool whose view model isn't registered gives
    /// null and counts as idle instead of throwing. Asking does build a registered singleton that
    /// hasn't been built yet.
    /// </summary>
    private static Func<IServiceProvider, string?> Tool<T>(string name, Func<T, bool> busy) where T : class =>
        sp => sp.GetService<T>() is { } vm && busy(vm) ? name : null;
}
