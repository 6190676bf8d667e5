using System;
using System.Collections.Generic;

namespace MaintenanceMachine.Core.Problems;

/// <summary>One event read out of a system log: which log it came from, its source, its
/// id, when it happened, how serious the recorder thought it was, and the details.</summary>
public sealed record LogEvent(
    LogName Log,
    string Provider,
    int Id,
    DateTimeOffset Time,
    int Level,
    IReadOnlyList<string> Data,
    string? Message = null);
