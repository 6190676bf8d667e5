using MaintenanceMachine.Core.Network;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// The "can you get online?" area: asks what's wrong, in layers (is a network there at all, does it have
/// an address, can it reach the router, can it reach the internet, does name lookup work), and tries the
/// cheap fixes in order until one works.
/// </summary>
public sealed class NetworkArea : IHealthArea
{
    private readonly INetworkProbe _probe;
    private readonly NetworkFixRunner _fixes;
    private readonly IStateStore<LastNetworkCheck>? _lastCheck;
    private readonly TimeProvider? _time;

    /// <summary>
    /// The remembered check says which tool found it.
    /// </summary>
    private const string CheckedBy = "Check my PC";

    public NetworkArea(INetworkProbe probe, NetworkFixRunner fixes, IStateStore<LastNetworkCheck>? lastCheck = null, TimeProvider? time = null)
    {
        _probe = probe;
        _fixes = fixes;
        _lastCheck = lastCheck;
        _time = time;
    }

    public HealthArea Area => HealthArea.Network;

    /// <summary>
    /// A network diagnosis is a few probes; a minute covers it.
    /// </summary>
    public TimeSpan Timeout(HealthContext context) => TimeSpan.FromSeconds(60);

    // The last diagnosis, reused by a fix that follows the check.
    private NetworkReport? _report;

    /// <summary>
    /// Deep, Recheck and detail are not used. Every pass, a recheck included, runs the same
    /// diagnosis and overwrites the stored last check.
    /// </summary>
    public async Task<AreaResult> CheckAsync(HealthContext context, IProgress<string>? detail, CancellationToken cancellationToken)
    {
        var report = await new NetworkDiagnosis(_probe).RunAsync(cancellationToken: cancellationToken);
        _report = report;
        Remember(report);

        // Any verdict not listed maps to ActNow.
        var status = report.Verdict switch
        {
            NetworkVerdict.Healthy => AreaStatus.Good,
            NetworkVerdict.NoAdapter or NetworkVerdict.CableUnplugged or NetworkVerdict.WiFiNotConnected or NetworkVerdict.NoInternet => AreaStatus.NeedsAttention,
            _ => AreaStatus.ActNow,
        };

        var items = report.Checks
            .Select(c => new AreaItem(
                Name: c.Check switch
                {
                    NetworkCheck.Adapter => "Network adapter",
                    NetworkCheck.Address => "Network address",
                    NetworkCheck.Router => "Router",
                    NetworkCheck.Dns => "Name lookups (DNS)",
                    _ => "Internet",
                },
                Status: c.Status switch
                {
                    CheckStatus.Passed => AreaStatus.Good,
                    CheckStatus.Failed => AreaStatus.ActNow,
                    CheckStatus.Warning => AreaStatus.NeedsAttention,
                    _ => AreaStatus.CouldNotCheck,
                },
                Detail: c.Summary,
                Remedy: null,
                PrinterName: null,
                NotAnswering: false,
                IsOld: false,
                ReportsPresentState: true))
            .ToList();

        // Only the offered description leaves ResetStack out. Which fixes ApplyAsync tries is
        // decided by FixItForMeAsync from the report.
        var fixes = NetworkFixPlanner.Plan(report)
            .Where(f => f != NetworkFix.ResetStack)            // a last resort, kept off a user's first press
            .ToList();

        // No fix is offered when the plan is empty once ResetStack is removed.
        return new AreaResult(
            Area,
            status,
            report.Headline,
            items,
            fixes.Count == 0
                ? Array.Empty<HealthFix>()
                :
                [
                    new HealthFix(
                        Area,
                        HealthFixKind.FixNetwork,
                        "Fix the connection",
                        report.Explanation,
                        "Tries " + string.Join(", then ", fixes.Select(f => NetworkFixPlanner.Title(f).ToLowerInvariant())) +
                        ", checking after each and stopping as soon as it works.",
                        "Yes: nothing permanent changes (a DNS change can be undone on the Network page).",
                        "Under a minute"),
                ],
            report.Advice.Select(a => a.Text).ToList());
    }

    /// <summary>
    /// Runs the diagnosis first only when no check has run yet, then tries the fixes.
    /// </summary>
    public async Task<HealthFixOutcome> ApplyAsync(HealthFix fix, IProgress<MaintenanceMachine.Core.Progress.OperationProgress>? progress, CancellationToken cancellationToken)
    {
        // Reuses the check's diagnosis even if the network has changed since. It only runs here
        // when no check has run on this instance.
        _report ??= await new NetworkDiagnosis(_probe).RunAsync(cancellationToken: cancellationToken);

        var run = await _fixes.FixItForMeAsync(_report, progress, cancellationToken);
        // Kept so a second apply starts from where this one ended.
        _report = run.Final;

        // The stored check is rewritten from the final report.
        Remember(run.Final);

        // A credited fix wins. Otherwise success follows the final health, so a connection that
        // came back without any fix getting credit still counts. This never asks for a restart or
        // reports Skipped.
        return run.FixedBy is { } by
            ? new HealthFixOutcome(true, "Fixed: \"" + NetworkFixPlanner.Title(by) + "\" did it.", false, false)
            : new HealthFixOutcome(
                run.Final.IsHealthy,
                run.Final.IsHealthy
                    ? "The connection works now."
                    : "Still not working: " + run.Final.Headline.ToLowerInvariant() + ". See the Network page for more.",
                false,
                false);
    }

    private void Remember(NetworkReport report)
    {
        // Without a TimeProvider the system clock is read at save time.
        _lastCheck?.Save(new LastNetworkCheck((_time ?? TimeProvider.System).GetUtcNow(), report.Verdict, report.Headline, CheckedBy));
    }
}
