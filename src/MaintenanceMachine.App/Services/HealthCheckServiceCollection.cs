using MaintenanceMachine.App.ViewModels.HealthCheck;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.Core.HealthCheck;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Core.SystemInfo;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for Check my PC: its seven areas over the same scanners, runners, stores and histories the tool pages
/// use, the runner that checks them all at once, and the view model the home page shows. Relies on AddWindowsRepair,
/// AddCleanup, AddDriveHealth, AddNetwork, AddPrinters, AddProblemHistory and AddSystemInfo, and on the licence gate.
/// </summary>
public static class HealthCheckServiceCollection
{
    /// <summary>
    /// Singletons: each area keeps what it found until its fix runs, and shares its state with the page of the same
    /// tool (one repair runner and its one-run guard, one printer history, one last network check). The licence gate
    /// is required, so no fix runs ungated. No page: the home page hosts the view.
    /// </summary>
    public static IServiceCollection AddHealthCheck(this IServiceCollection services)
    {
        // WindowsDrive goes in as a method, not as its value, so free space is read whenever the
        // area asks rather than once when the container builds it.
        services.AddSingleton<IHealthArea>(sp => new JunkArea(
            sp.GetRequiredService<CleanupScanner>(),
            sp.GetRequiredService<CleanupExecutor>(),
            sp.GetRequiredService<Func<IReadOnlyList<CleanupCategory>>>(),
            WindowsDrive,
            sp.GetRequiredService<IProcessInspector>()));
        services.AddSingleton<IHealthArea>(sp => new DrivesArea(sp.GetRequiredService<DriveHealthScanner>()));
        // GetService rather than GetRequiredService: with no TimeProvider registered, each area is
        // handed null instead of failing to resolve.
        services.AddSingleton<IHealthArea>(sp => new WindowsArea(
            sp.GetRequiredService<RepairRunner>(),
            sp.GetRequiredService<ILastRepairStore>(),
            sp.GetRequiredService<IPendingRepairStore>(),
            sp.GetRequiredService<IRestartSignal>(),
            sp.GetService<TimeProvider>()));
        services.AddSingleton<IHealthArea>(sp => new ProblemsArea(
            sp.GetRequiredService<IEventSource>(),
            sp.GetRequiredService<IActivityLog>(),
            sp.GetService<TimeProvider>()));
        services.AddSingleton<IHealthArea>(sp => new NetworkArea(
            sp.GetRequiredService<INetworkProbe>(),
            sp.GetRequiredService<NetworkFixRunner>(),
            sp.GetRequiredService<IStateStore<LastNetworkCheck>>(),
            sp.GetService<TimeProvider>()));
        services.AddSingleton<IHealthArea>(sp => new PrintersArea(
            sp.GetRequiredService<IPrinterSystem>(),
            sp.GetRequiredService<PrinterFixRunner>(),
            sp.GetRequiredService<PrinterHistory>(),
            sp.GetRequiredService<IStateStore<IgnoredPrinters>>(),
            sp.GetService<TimeProvider>()));
        // The container hands the runner these areas in the order they are registered here, junk
        // first and system last.
        services.AddSingleton<IHealthArea>(sp => new SystemArea(sp.GetRequiredService<ISystemInfoSource>(), sp.GetService<TimeProvider>()));

        // An area given up on that fails later has nobody waiting for it; the log is where that failure goes.
        services.AddSingleton(sp =>
        {
            // Resolved once, outside the callback, so a late failure only writes to the log and
            // never goes back to the container.
            var logger = sp.GetRequiredService<ILogger<HealthCheckRunner>>();
            return new HealthCheckRunner(
                sp.GetServices<IHealthArea>(),
                sp.GetService<TimeProvider>(),
                (area, error) => logger.LogWarning(error, "Check my PC: the {Area} area failed after it was given up on", area));
        });

        return services.AddSingleton(sp => new HealthCheckViewModel(
            sp.GetRequiredService<HealthCheckRunner>(),
            sp.GetRequiredService<IRestartService>(),
            sp.GetRequiredService<IConfirmService>(),
            sp.GetRequiredService<ILogger<HealthCheckViewModel>>(),
            sp.GetRequiredService<IActivityLog>(),
            sp.GetRequiredService<ILicenseGate>()));
    }

    /// <summary>
    /// Free and total space on the drive Windows is on, which decides whether junk is urgent; null when it can't be
    /// read, and the junk is then judged on its own.
    /// </summary>
    private static (long FreeBytes, long TotalBytes)? WindowsDrive()
    {
        try
        {
            // AvailableFreeSpace is what the current user may use, which a disk quota can make
            // smaller than the drive's actual free space.
            var drive = new DriveInfo(RepairPlanner.SystemVolume);
            return (drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The caller never gets half a reading: it gets both values or neither.
            return null;
        }
    }
}
