namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// What one entry in the timeline is.
/// </summary>
public enum TimelineKind
{
    /// <summary>A problem.</summary>
    Problem,

    /// <summary>A fix.</summary>
    Fix,

    /// <summary>A restart.</summary>
    Restart,

    /// <summary>An update.</summary>
    Update,

    /// <summary>A check run at startup.</summary>
    StartupCheck
}
