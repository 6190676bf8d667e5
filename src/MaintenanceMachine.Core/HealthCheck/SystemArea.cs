using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Core.SystemInfo;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// What Windows knows about the machine,
/// as observations rather than instructions. There is nothing here for the program to
/// change, so the fixes and the rest are left empty.
/// </summary>
public sealed class SystemArea(ISystemInfoSource source, TimeProvider? time = null) : IHealthArea
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public HealthArea Area => HealthArea.System;
    public TimeSpan Timeout(HealthContext context) => TimeSpan.FromSeconds(60);

    public Task<AreaResult> CheckAsync(HealthContext context, IProgress<string>? detail, CancellationToken cancellationToken)
    {
        var snapshot = source.Read();
        // Insights are dated against the injected clock, which falls back to the system clock, so
        // anything comparing against "now" follows that provider.
        var insights = SystemInsights.For(snapshot, _time.GetUtcNow());
        var items = insights
            .Select(i => new AreaItem(i.Title, AreaStatus.NeedsAttention, i.Text, i.Evidence, null, false, false, false))
            .ToList();

        // No insights means Good with no items; the headline then names the PC instead of
        // counting.
        if (insights.Count == 0)
            return Task.FromResult(new AreaResult(Area, AreaStatus.Good, $"{snapshot.Pc.DisplayName}: nothing stands out.", [], [], []));

        // Singular wording for one insight; otherwise the count, e.g. 3 gives "3 things worth
        // knowing."
        var headline = insights.Count == 1 ? "One thing worth knowing." : $"{insights.Count} things worth knowing.";
        return Task.FromResult(new AreaResult(Area, AreaStatus.NeedsAttention, headline, items, [], []));
    }

    // These are advice, never instructions: there is nothing to do here.
    public Task<HealthFixOutcome> ApplyAsync(HealthFix fix, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
        => Task.FromResult(new HealthFixOutcome(false, "These are advice only.", false, false));
}
