namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// What booking a spot fix of the drive gave.
/// </summary>
public enum SpotFixResult
{
    /// <summary>Booked.</summary>
    Scheduled,

    /// <summary>Not booked.</summary>
    NotScheduled,

    /// <summary>Asked for, but Windows did not confirm it.</summary>
    Unconfirmed
}
