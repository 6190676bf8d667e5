namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// A physical drive as found on this PC.
/// </summary>
public sealed record PhysicalDrive(
    int Number,
    string Model,
    string Firmware,
    string SerialNumber,
    DriveBus Bus,
    DriveMedia Media,
    long SizeBytes,
    bool IsNvme,
    bool IsRaidVolume,
    IReadOnlyList<string> DriveLetters,
    /// <summary>
    /// Which RAID volume this disk belongs to; null for a drive that isn't
    /// part of one. <see cref="IsRaidVolume"/> answers whether THIS drive is
    /// a virtual disk presented by a RAID controller; this answers the
    /// opposite direction, for the member disks.
    /// </summary>
    RaidMembership? RaidMember = null,
    bool IsRemovable = false,
    bool IsNotResponding = false);

/// <summary>
/// Set on a member disk of a RAID volume. VolumeNumber and VolumeDriveLetters describe that volume,
/// not the member disk, whose own letters stay in DriveLetters.
/// </summary>
public sealed record RaidMembership(int VolumeNumber, IReadOnlyList<string> VolumeDriveLetters);

/// <summary>
/// What reading a drive produced.
/// </summary>
public sealed record RawHealthData(
    HealthChannel Channel,
    byte[]? NvmeLog = null,
    byte[]? SmartData = null,
    byte[]? SmartThresholds = null,
    /// <summary>
    /// Short, already-worded explanation of why no data came back, for other
    /// applications to show. A remedy goes in <see cref="UnavailableAdvice"/>.
    /// </summary>
    string? UnavailableReason = null,
    string? UnavailableAdvice = null)
{
    /// <summary>
    /// A result with no data, carrying the reason and advice of
    /// <paramref name="explanation"/>.
    /// </summary>
    public static RawHealthData Unavailable(NoHealthData explanation) =>
        new(HealthChannel.None,
            UnavailableReason: explanation.Reason,
            UnavailableAdvice: explanation.Advice);
}
