namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// Lists the drives and reads their health data.
/// </summary>
public interface IDriveHealthSource
{
    /// <summary>
    /// Every physical drive in the computer.
    /// </summary>
    IReadOnlyList<PhysicalDrive> ListDrives();

    /// <summary>
    /// The raw health data of one drive.
    /// </summary>
    RawHealthData Read(PhysicalDrive drive);
}
