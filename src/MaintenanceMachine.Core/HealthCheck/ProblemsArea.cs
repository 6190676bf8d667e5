using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// What Windows recorded in the last month (crashes, drive errors, failed updates), read the way Problem history
/// reads it: one row per problem worth showing, with what to do about it. Nothing here for the program to change, so
/// it offers no fix.
/// </summary>
public sealed class ProblemsArea(IEventSource events, IActivityLog activity, TimeProvider? time = null) : IHealthArea
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public HealthArea Area => HealthArea.Problems;

    /// <summary>A month of two logs takes seconds; a minute covers it.</summary>
    public TimeSpan Timeout(HealthContext context) => TimeSpan.FromSeconds(60);

    public Task<AreaResult> CheckAsync(HealthContext context, IProgress<string>? detail, CancellationToken cancellationToken)
    {
        // The month is counted back from local time now.
        var month = ProblemMonth.Read(events, activity, _time.GetLocalNow());
        // Only a complete failure to read counts as CouldNotCheck. A partial read still gives a
        // result.
        if (month.Logs.NothingRead)
            return Task.FromResult(AreaResult.CouldNotCheck(Area, "Windows' logs couldn't be read."));

        var serious = month.Serious;
        var items = serious
            .Select(f => new AreaItem(f.Title, Status(f.Severity), f.WhenText ?? f.Explanation, f.FixText))
            .ToList();
        var advice = serious.Where(f => f.Advice is not null).Select(f => $"{f.Title}: {f.Advice}").ToList();
        // The worst severity decides. Anything below ActNow reads as NeedsAttention, and no
        // serious problems means Good.
        var status = serious.Count == 0 ? AreaStatus.Good : Status(serious.Max(f => f.Severity));
        // The fix list is always empty here, so nothing is offered to apply.
        return Task.FromResult(new AreaResult(Area, status, month.Summary, items, [], advice));
    }

    // These are advice, never instructions: there is nothing to do here.
    public Task<HealthFixOutcome> ApplyAsync(HealthFix fix, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
        => Task.FromResult(new HealthFixOutcome(false, "These are advice only.", false, false));

    private static AreaStatus Status(ProblemSeverity severity) =>
        severity == ProblemSeverity.ActNow ? AreaStatus.ActNow : AreaStatus.NeedsAttention;
}
