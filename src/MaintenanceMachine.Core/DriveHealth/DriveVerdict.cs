namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// How healthy a drive is.
/// </summary>
public enum DriveVerdict
{
    /// <summary>Could not be told.</summary>
    Unknown,

    /// <summary>Healthy.</summary>
    Good,

    /// <summary>Worth keeping an eye on.</summary>
    Watch,

    /// <summary>Needs doing something about now.</summary>
    ActNow
}
