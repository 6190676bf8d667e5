using System.Reflection;
using LicenseServer;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels;
using MaintenanceMachine.App.ViewModels.Updates;
using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.Core.HealthCheck;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Core.SystemInfo;
using MaintenanceMachine.Platform.SystemInfo;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.Tests;

/// <summary>
/// The program as its start joins it (AddMaintenanceMachine), with only the Windows host replaced. The pages and
/// the main window are WPF types and are registered only on Windows, so here the container holds their models.
/// </summary>
public sealed class StartupTests
{
    /// <summary>The adapters that reach Windows itself; every other part is the program's own.</summary>
    private static readonly Type[] WindowsHost =
    [
        typeof(IProcessRunner), typeof(IRestorePoint), typeof(IBootClock), typeof(IWindowsBuildSource), typeof(IResumeAtSignIn),
        typeof(IRestartSignal), typeof(IBootCheckState), typeof(IRepairEnvironment), typeof(ICleanupFileSystem), typeof(IRecycleBin),
        typeof(IProcessInspector), typeof(IDriveHealthSource), typeof(INetworkProbe), typeof(INetworkFixer), typeof(IPrinterSystem),
        typeof(IEventSource), typeof(IWindowsQueries), typeof(ISystemInfoSource),
    ];

    /// <summary>What the tools must share: one run guard, one file behind each store, one licence gate.</summary>
    private static readonly Type[] Shared =
    [
        typeof(RepairRunner), typeof(ILicenseGate), typeof(IActivityLog), typeof(ILastRepairStore), typeof(IPendingRepairStore),
        typeof(IStateStore<LastNetworkCheck>), typeof(PrinterHistory), typeof(NetworkFixRunner), typeof(PrinterFixRunner),
        typeof(CleanupScanner), typeof(DriveHealthScanner), typeof(UpdateRestartGate),
    ];

    [Fact]
    public void The_program_joins_every_part_once_and_its_tools_share_one_runner_one_set_of_stores_and_one_gate()
    {
        // The licence service is pointed at a server that refuses, so building the program never
        // depends on a real licence answer.
        using var server = RefusingLicenseServer.Start();
        Environment.SetEnvironmentVariable(LicenseService.ServiceUrlVariable, server.Url);
        try
        {
            var services = new ServiceCollection().AddMaintenanceMachine();

            // Nothing registered twice, so no part gets a copy of its own; Check my PC's seven areas are meant to be many.
            Assert.Equal([typeof(IHealthArea)], services.GroupBy(d => d.ServiceType).Where(g => g.Count() > 1).Select(g => g.Key));
            Assert.Equal(7, services.Count(d => d.ServiceType == typeof(IHealthArea)));
            var modelTypes = services.Select(d => d.ServiceType).Where(t => t.Name.EndsWith("ViewModel") && t != typeof(HomeViewModel)).ToList();

            foreach (var host in WindowsHost)
                services.AddSingleton(host, DispatchProxy.Create(host, typeof(Untouched)));
            // ValidateOnBuild makes every registration prove it can be constructed now, not at
            // first use. ValidateScopes fails a singleton that takes a scoped service.
            using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });

            // Every page's model, the update bar's, Check my PC's and the main window's; making them reads nothing.
            var models = modelTypes.Select(provider.GetRequiredService).ToList();
            Assert.Equal(13, models.Count);
            var main = provider.GetRequiredService<MainWindowViewModel>();
            Assert.Same(provider.GetRequiredService<UpdateBarViewModel>(), main.UpdateBar);
            Assert.Contains(main.Repair, models);

            var holders = models.Concat(provider.GetServices<IHealthArea>()).ToList();
            foreach (var shared in Shared)
            {
                // Only fields declared exactly as the shared type are found. Private fields of a
                // base class are not returned by GetFields.
                var held = holders.SelectMany(h => h.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(f => f.FieldType == shared).Select(f => f.GetValue(h))).ToList();
                // With fewer than two holders, the sameness check below proves nothing about
                // sharing.
                Assert.True(held.Count >= 2, $"{shared.Name} is held by {held.Count} part");
                Assert.All(held, one => Assert.Same(provider.GetRequiredService(shared), one));
            }
        }
        finally
        {
            // The variable is process-wide, so it is cleared even on failure to keep it from
            // leaking into other tests.
            Environment.SetEnvironmentVariable(LicenseService.ServiceUrlVariable, null);
        }
    }

    /// <summary>A Windows adapter no call may reach: starting the program asks Windows nothing until a tool is used.</summary>
    public class Untouched : DispatchProxy
    {
        /// <summary>
        /// Any call at all fails the test, so merely constructing the models must not touch
        /// Windows.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException($"{targetMethod?.DeclaringType?.Name}.{targetMethod?.Name} reached Windows");
    }
}
