namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// How a drive is connected to the computer.
/// </summary>
public enum DriveBus
{
    /// <summary>Not known.</summary>
    Unknown,

    /// <summary>NVMe.</summary>
    Nvme,

    /// <summary>SATA.</summary>
    Sata,

    /// <summary>USB.</summary>
    Usb,

    /// <summary>A RAID controller.</summary>
    Raid,

    /// <summary>SAS.</summary>
    Sas,

    /// <summary>Something else.</summary>
    Other,

    /// <summary>An SD card.</summary>
    SdCard,

    /// <summary>A virtual drive.</summary>
    Virtual,

    /// <summary>Storage Spaces.</summary>
    StorageSpaces,

    /// <summary>A network drive.</summary>
    Network
}
