/*
 * Immutable records: a problem finding groups log events under one severity, count and
 * first-to-last time span, and can point to an activity entry as its related fix.
 */
using System;
using System.Collections.Generic;

namespace MaintenanceMachine.Core.Problems;

public sealed record ActivityEntry(DateTimeOffset Time, ActivityKind Kind, string Summary);

/// <summary>
/// Subject, Advice, RelatedFix, WhenText and FixText are nullable.
/// </summary>
public sealed record ProblemFinding(
    ProblemKind Kind,
    string? Subject,
    string Title,
    string Explanation,
    string? Advice,
    ProblemSeverity Severity,
    int Count,
    DateTimeOffset First,
    DateTimeOffset Last,
    IReadOnlyList<LogEvent> Events,
    bool NewSinceLastCheck,
    FixRelation Relation,
    ActivityEntry? RelatedFix,
    string? WhenText,
    string? FixText);
