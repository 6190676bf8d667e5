namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// The last month of what Windows recorded, read and analysed in one place, so Problem history and Check my PC read
/// the same month the same way and sum it up in the same words.
/// </summary>
/// <param name="Report">The findings and the timeline.</param>
/// <param name="Logs">What was read, and how much of it could be.</param>
public sealed record ProblemMonth(ProblemReport Report, EventRead Logs)
{
    /// <summary>The month the analysis is written for.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(30);

    /// <summary>
    /// Reads both logs and the whole activity log (the last Check my PC, which decides what is new, may be older than
    /// the month) and analyses them. The event log API takes seconds over a month: keep it off the screen thread.
    /// Of the two logs, the one that starts later limits what the month shows.
    /// </summary>
    public static ProblemMonth Read(IEventSource events, IActivityLog activity, DateTimeOffset now)
    {
        var since = now - Window;
        var read = events.Read(ProblemAnalysis.Queries, since);
        // Of the two logs, the one that starts later limits coverage. Analyze reports it only when
        // it falls after since.
        var oldest = new[] { events.OldestEntry(LogName.System), events.OldestEntry(LogName.Application) }.Max();
        // The activity log is read from the beginning, because the last Check my PC may be older
        // than the month.
        var done = activity.Read(DateTimeOffset.MinValue);
        // Entries stamped after now are ignored. With none, lastCheck is null and nothing counts
        // as new.
        var lastCheck = done.Where(a => a.Kind == ActivityKind.CheckMyPc && a.Time <= now).Select(a => (DateTimeOffset?)a.Time).Max();
        return new ProblemMonth(ProblemAnalysis.Analyze(read.Events, done, since, now, lastCheck, oldest), read);
    }

    /// <summary>The findings worth showing on their own: a note is only kept.</summary>
    public IReadOnlyList<ProblemFinding> Serious { get; } = Report.Findings.Where(f => f.Severity > ProblemSeverity.Note).ToList();

    /// <summary>The month in one sentence.</summary>
    public string Summary => Logs.NothingRead ? "Windows' logs couldn't be read, so problems can't be shown."
        : Serious.Count switch
        {
            0 => "Nothing Windows recorded in the last 30 days needs attention.",
            1 => "1 problem needs attention.",
            var count => $"{count} problems need attention.",
        };
}
