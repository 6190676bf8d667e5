namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// How a problem stands against a fix that was made for it.
/// </summary>
public enum FixRelation
{
    /// <summary>No fix to compare with.</summary>
    None,

    /// <summary>It has not happened since the fix.</summary>
    NotSinceFix,

    /// <summary>It happened again after the fix.</summary>
    AgainAfterFix
}
