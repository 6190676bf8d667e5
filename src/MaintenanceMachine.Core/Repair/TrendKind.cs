namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// What the last readings of a repair say together.
/// </summary>
public enum TrendKind
{
    /// <summary>Nothing to say.</summary>
    None,

    /// <summary>Nothing found.</summary>
    Clean,

    /// <summary>Something found for the first time.</summary>
    FirstFinding,

    /// <summary>What was found has been repaired.</summary>
    Repaired,

    /// <summary>Fewer problems than last time.</summary>
    Improving,

    /// <summary>The same as last time.</summary>
    Unchanged,

    /// <summary>More than last time.</summary>
    Higher,

    /// <summary>A restart is needed to finish.</summary>
    NeedsRestart,

    /// <summary>No progress across runs.</summary>
    Stalled,

    /// <summary>Getting worse.</summary>
    Worsening
}
