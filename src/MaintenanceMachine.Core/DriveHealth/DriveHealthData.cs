namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// Health figures that could be read from a drive, regardless of whether the
/// drive speaks NVMe or ATA SMART. Anything the drive didn't report is
/// <c>null</c> rather than zero, so the UI can say "not reported" instead of
/// implying a healthy drive.
/// </summary>
public sealed class DriveHealthData
{
    /// <summary>Current drive temperature, in degrees Celsius.</summary>
    public Reading? TemperatureCelsius { get; init; }

    /// <summary>
    /// Null means the drive didn't report it, not zero hours.
    /// </summary>
    public Reading? PowerOnHours { get; init; }

    /// <summary>How many times the drive has been power cycled.</summary>
    public Reading? PowerCycles { get; init; }

    /// <summary>
    /// How much of the drive's rated write endurance remains, 0..100.
    /// </summary>
    public Reading? LifeRemainingPercent { get; init; }

    /// <summary>
    /// Spare flash capacity left to replace worn-out cells, 0..100.
    /// When this reaches zero the drive can no longer remap anything.
    /// </summary>
    public Reading? AvailableSparePercent { get; init; }

    /// <summary>The level below which <see cref="AvailableSparePercent"/> is considered risky.</summary>
    public Reading? AvailableSpareThresholdPercent { get; init; }

    /// <summary>
    /// Total bytes written to flash over the drive's lifetime — the figure that best
    /// predicts when an SSD will wear out.
    /// </summary>
    public Reading? DataWrittenBytes { get; init; }

    /// <summary>
    /// Total bytes read over the drive's lifetime.
    /// </summary>
    public Reading? DataReadBytes { get; init; }

    public Reading? UnsafeShutdowns { get; init; }

    /// <summary>
    /// Null here means "not reported"; zero is an actual count of no errors.
    /// </summary>
    public Reading? MediaErrors { get; init; }

    /// <summary>
    /// Attributes at or below the drive's own failure threshold that the drive has flagged as
    /// pre-failure.
    /// </summary>
    public IReadOnlyList<SmartThresholdFailure> ThresholdFailures { get; init; } = [];

    /// <summary>
    /// The NVMe controller's own "stop" flag. Temperature, spare space and
    /// reliability all funnel into this single byte in the spec, so it's the
    /// most direct answer there is to "is this drive failing?".
    /// </summary>
    public Reading? CriticalWarning { get; init; }

    /// <summary>Reserved sectors already handed off to spare areas.</summary>
    public Reading? ReallocatedSectors { get; init; }

    /// <summary>Sectors the drive couldn't read and is waiting to reallocate.</summary>
    public Reading? PendingSectors { get; init; }

    /// <summary>
    /// Kept separate from ReportedUncorrectableErrors; either can be null while the other is
    /// reported.
    /// </summary>
    public Reading? UncorrectableSectors { get; init; }

    public Reading? ReportedUncorrectableErrors { get; init; }

    /// <summary>
    /// Set when the drive's health data could not be read at all (removable
    /// media, hardware RAID volume, bus passthrough that blocks it, etc.).
    /// </summary>
    public string? UnavailableReason { get; init; }

    /// <summary>What the user can still do about it, when there's anything.</summary>
    public string? UnavailableAdvice { get; init; }

    /// <summary>
    /// Only the reason decides availability: advice set on its own never marks the drive
    /// unavailable.
    /// </summary>
    public bool IsAvailable => UnavailableReason is null;

    /// <summary>
    /// Every reading stays null and ThresholdFailures stays empty, so an unreadable drive can't
    /// pass for one with zero errors. A null reason would leave IsAvailable true.
    /// </summary>
    public static DriveHealthData Unavailable(string reason, string? advice = null) => new()
    {
        UnavailableReason = reason,
        UnavailableAdvice = advice,
    };
}
