namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// What kind of storage a drive is.
/// </summary>
public enum DriveMedia
{
    /// <summary>Not known.</summary>
    Unknown,

    /// <summary>A solid-state drive.</summary>
    Ssd,

    /// <summary>A hard disk.</summary>
    Hdd
}
