using MaintenanceMachine.App.ViewModels.SystemInfo;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// The support report's source, asking the System Info tool what it sees.
/// </summary>
public sealed class SystemInfoReportSource : ISupportReportSource
{
    private readonly SystemInfoViewModel _systemInfo;

    public SystemInfoReportSource(SystemInfoViewModel systemInfo) => _systemInfo = systemInfo;

    /// <summary>
    /// Up to two minutes: services, startup locations and installed programs are slow WMI and registry
    /// queries; the user has pressed a button and is waiting.
    /// </summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(2);

    public async Task<string?> BuildAsync(bool includePersonal)
    {
        // If a refresh is already running, wait for it to finish before reading the report.
        await _systemInfo.LoadAsync();
        var waited = TimeSpan.Zero;
        // Polls every 200 ms and stops after 600 polls (2 minutes / 200 ms) by count, not by
        // clock. On timeout the report is built from whatever the view model holds.
        while (_systemInfo.IsBusy && waited < MaxWait)
        {
            await Task.Delay(200);
            waited += TimeSpan.FromMilliseconds(200);
        }
        return _systemInfo.BuildReport(includePersonal);
    }
}
