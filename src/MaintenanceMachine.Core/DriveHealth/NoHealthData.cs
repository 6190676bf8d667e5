/*
 * Turns a PhysicalDrive into a user-facing reason and advice pair that explains why it has no
 * health data. BeforeReading runs before any read: it returns null for drives that should be read
 * normally, and otherwise explains an unresponsive drive or a bus with no health data of its own.
 * AfterReadingFailed always returns an explanation, picked by checking for a RAID volume, then USB
 * cases, then a generic fallback. Either result can be handed to RawHealthData.Unavailable to
 * build an empty reading.
 */
namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// Why <see cref="DriveHealthScanner"/> came back with nothing on a drive,
/// said in terms another application can show its own user.
/// </summary>
public sealed record NoHealthData(string Reason, string Advice);

/// <summary>
/// The two queries that produce a <see cref="NoHealthData"/>.
/// </summary>
public static class NoHealthDataExplanation
{
    /// <summary>
    /// Explains a drive that has no health data of its own or isn't
    /// responding. Null where the drive should be read normally.
    /// </summary>
    public static NoHealthData? BeforeReading(PhysicalDrive drive)
    {
        // Not responding is checked before the bus, so an unresponsive drive on any bus gets this
        // message. A null drive fails this test, and its null Bus then matches the default arm
        // below, so it gets null.
        if (drive?.IsNotResponding == true)
        {
            return new NoHealthData(
                "A drive enclosure or adapter is connected, but the drive inside isn't responding. It may be faulty, not seated properly, or a type this adapter doesn't support (for example a SATA M.2 drive in an NVMe-only enclosure).",
                "If it holds files you need, reconnect it and try again. If it still doesn't respond, the drive itself may have failed.");
        }

        // Any bus not listed here yields null, meaning the drive should be read. For example, a
        // USB drive gets null here and is only explained by AfterReadingFailed if its read fails.
        return drive?.Bus switch
        {
            DriveBus.Virtual => new NoHealthData(
                "This is a virtual disk, such as a mounted VHD file. It is stored on another drive and has no health data of its own.",
                "Check the health of the drive the virtual disk file is stored on instead."),

            DriveBus.StorageSpaces => new NoHealthData(
                "This is a Storage Spaces drive built from a pool of physical disks. Its health depends on the disks in the pool.",
                "Check the health of the physical disks in the pool, which are listed separately."),

            DriveBus.SdCard => new NoHealthData(
                "SD and other memory cards don't report health data.",
                "Memory cards wear out without warning, so keep copies of anything important stored elsewhere."),

            DriveBus.Network => new NoHealthData(
                "This disk is connected over the network. Its health is reported by the device it's stored on, not by this PC.",
                "Check the health in the storage device's own management page."),

            _ => null,
        };
    }

    /// <summary>
    /// Explains a drive whose health data couldn't be read.
    /// </summary>
    public static NoHealthData AfterReadingFailed(PhysicalDrive drive)
    {
        // The RAID check comes first, so a RAID volume on USB gets this message rather than a USB
        // one. A null drive passes neither check and gets the generic message.
        if (drive?.IsRaidVolume == true)
        {
            return new NoHealthData(
                "This is a RAID volume made from several disks, and the RAID controller didn't let the disks inside it be read.",
                NothingToDo);
        }

        if (drive?.Bus == DriveBus.Usb)
        {
            // Removable is checked before NVMe, so a removable NVMe device on USB gets the flash
            // drive message.
            if (drive.IsRemovable)
            {
                return new NoHealthData(
                    "USB flash drives and memory cards in USB readers don't report health data.",
                    "They wear out without warning, so keep copies of anything important stored elsewhere.");
            }

            if (drive.IsNvme)
            {
                return new NoHealthData(
                    "This drive is in a USB enclosure whose adapter chip doesn't pass health data through yet.",
                    NothingToDo);
            }

            return new NoHealthData(
                "This drive is connected by USB, and its adapter doesn't pass health data through.",
                NothingToDo);
        }

        // Fallback for every other bus, including a null drive.
        return new NoHealthData(
            "This drive didn't provide health data through any of the supported methods.",
            NothingToDo);
    }

    /// <summary>
    /// Shared advice for cases where the user can't do anything.
    /// </summary>
    private const string NothingToDo =
        "Nothing to do here. Keep regular backups, as with any drive.";
}
