namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// What creating a restore point gave.
/// </summary>
public enum RestorePointResult
{
    /// <summary>Created.</summary>
    Created,

    /// <summary>Skipped, because a recent one exists.</summary>
    RecentOneExists,

    /// <summary>System protection is switched off.</summary>
    Disabled,

    /// <summary>Failed.</summary>
    Failed
}
