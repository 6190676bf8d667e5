using System.Collections.Generic;

namespace MaintenanceMachine.Core.Problems;

/// <summary>One question asked of one system log: what to look for (by source and by
/// event id). This is the domain notion of a log query, independent of how the operating
/// system phrases it.</summary>
public sealed record EventQuery(
    LogName Log,
    string Provider,
    IReadOnlyList<int> Ids);

/// <summary>What the reader brought back: the events read, plus, as honest coverage, how
/// many queries the reader ran and how many it could not answer - so Review can say so
/// instead of being quietly empty. <see cref="From"/> sets <see cref="FailedQueries"/> to
/// none because the remote ways to read report nothing of the kind; only the local way can know.</summary>
public sealed record EventRead(
    IReadOnlyList<LogEvent> Events,
    int Queries,
    int FailedQueries)
{
    /// <summary>What a remote read brought back: every query counted as answered.</summary>
    public static EventRead From(IReadOnlyList<LogEvent> events, int queries) =>
        new(events, queries, FailedQueries: 0);

    /// <summary>Asked something, and none of it was read.</summary>
    public bool NothingRead => Queries > 0 && FailedQueries >= Queries;

    /// <summary>Read some of what was asked - never happens when nothing at all was
    /// asked, so an empty machine is not reported as a partial read.</summary>
    public bool PartlyRead => FailedQueries > 0 && !NothingRead;
}
