using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.Problems;
using MaintenanceMachine.Platform.Repair;
using MaintenanceMachine.Platform.Restart;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for Windows repair (CHKDSK, DISM, SFC) and the Windows services it brings that other
/// areas use too: the process runner, the restore point, the activity log, the restart signal and
/// boot-check state, the boot clock and the repair stores.
/// </summary>
public static class WindowsRepairServiceCollection
{
    /// <summary>
    /// Singletons only. The runner's one-run guard is per instance, so the page and Check my PC must
    /// share one runner; the view model keeps a run on screen across pages.
    /// </summary>
    public static IServiceCollection AddWindowsRepair(this IServiceCollection services)
    {
        // These singletons are shared with other areas: Printers and Windows repair require the
        // activity log, and Problem history reads it. A lifetime changed here changes for them
        // too.
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<ILogWatcher, LogWatcher>();
        services.AddSingleton<IRestorePoint, RestorePoint>();
        services.AddSingleton<IActivityLog, ActivityLog>();
        services.AddSingleton<IBootClock, BootClock>();
        services.AddSingleton<IWindowsBuildSource, WindowsBuildSource>();
        services.AddSingleton<IResumeAtSignIn, ResumeAtSignIn>();

        // One class answers both questions about the next restart.
        services.AddSingleton<RestartState>();
        // Both interfaces forward to the one RestartState singleton. A separate
        // AddSingleton<IRestartSignal, RestartState> would create a second instance with its own
        // state.
        services.AddSingleton<IRestartSignal>(sp => sp.GetRequiredService<RestartState>());
        services.AddSingleton<IBootCheckState>(sp => sp.GetRequiredService<RestartState>());
        // Gets the same RestartState instance. The drive health scanner is optional: GetService
        // gives null when drive health isn't registered.
        services.AddSingleton<IRepairEnvironment>(sp => new WindowsRepairEnvironment(
            sp.GetRequiredService<RestartState>(), sp.GetService<DriveHealthScanner>()));

        // LastRepairStore is also read, optionally, by System info for its latest-checks line, so
        // it must stay a singleton for both to see the same last repair.
        services.AddSingleton<ILastRepairStore, LastRepairStore>();
        services.AddSingleton<IPendingRepairStore, PendingRepairStore>();
        services.AddSingleton<IRepairHistory, RepairHistoryStore>();
        services.AddSingleton<IDismHistory, DismHistoryStore>();
        services.AddSingleton<IRecurringSfcFiles, RecurringSfcFileStore>();

        // The runner reads the boot-check state through the restart signal, as the one class is both.
        services.AddSingleton(sp => new RepairRunner(
            sp.GetRequiredService<IProcessRunner>(),
            sp.GetRequiredService<ILogWatcher>(),
            sp.GetRequiredService<IRestorePoint>(),
            sp.GetRequiredService<IRepairHistory>(),
            sp.GetService<TimeProvider>(),
            sp.GetRequiredService<IRestartSignal>(),
            sp.GetRequiredService<IWindowsBuildSource>(),
            sp.GetRequiredService<IDismHistory>(),
            sp.GetRequiredService<IBootClock>(),
            recurringSfcFiles: sp.GetRequiredService<IRecurringSfcFiles>()));

        // The licence gate is required: a repair must never run past a missing gate.
        services.AddSingleton(sp => new WindowsRepairViewModel(
            sp.GetRequiredService<RepairRunner>(),
            sp.GetRequiredService<IRepairEnvironment>(),
            sp.GetRequiredService<IRestartService>(),
            OtherDrives,
            sp.GetRequiredService<ILastRepairStore>(),
            sp.GetRequiredService<IPendingRepairStore>(),
            sp.GetRequiredService<IBootClock>(),
            sp.GetRequiredService<IResumeAtSignIn>(),
            sp.GetRequiredService<ILogger<WindowsRepairViewModel>>(),
            sp.GetService<TimeProvider>(),
            sp.GetRequiredService<IActivityLog>(),
            sp.GetRequiredService<ILicenseGate>()));

        // Only the page depends on Windows (see AddPages). Everything above registers on any OS.
        return services.AddPages(pages => pages.AddSingleton<WindowsRepairPage>());
    }

    /// <summary>
    /// The drives CHKDSK can also check, as "D:": fixed drives other than the Windows drive, and only
    /// NTFS or ReFS, where an online scan works (on FAT it fails, and a failed CHKDSK stops the run).
    /// </summary>
    private static IReadOnlyList<(string Letter, string Label)> OtherDrives() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady && d.DriveFormat is "NTFS" or "ReFS")
            .Select(d => (Letter: RepairPlanner.VolumeOf(d.Name), Drive: d))
            .Where(d => d.Letter is not null && d.Letter != RepairPlanner.SystemVolume)
            .Select(d => (d.Letter!, string.IsNullOrWhiteSpace(d.Drive.VolumeLabel) ? d.Letter! : $"{d.Drive.VolumeLabel} ({d.Letter})"))
            .ToList();
}
