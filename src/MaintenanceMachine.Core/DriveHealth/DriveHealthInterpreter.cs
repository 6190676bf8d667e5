using MaintenanceMachine.Core.DriveHealth;

namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// Turns a raw, channel-tagged reading into the drive's health data.
///
/// <para>Everything in here is pure: it takes the bytes gathered by
/// <see cref="SmartReader"/> (or by a test) and produces numbers, so the whole
/// pipeline from register to reading can be exercised without touching a disk.</para>
/// </summary>
public static class DriveHealthInterpreter
{
    /// <summary>Where a reading came from, for the support dump. ATA and NVMe attribute numbers are unrelated namespaces.</summary>
    private const string SmartSource = "SMART attribute";

    /// <summary>
    /// RST readings are tagged separately because the same attribute ids carry NVMe fields there.
    /// </summary>
    private const string RstSource = "NVMe health via Intel RST";

    /// <summary>
    /// Largest plausible lifetime total read or written, as a multiple of the
    /// drive's capacity. A total past this is misparsed (see
    /// <see cref="Plausible"/>).
    /// </summary>
    public const long MaxPlausibleDriveWrites = 20_000;

    /// <summary>Interprets a raw reading, discarding readings no drive could produce.</summary>
    /// <remarks>
    /// Validation belongs here, not scattered through the UI, because this is
    /// the one place every drive's numbers pass through: a reading that is
    /// impossible on an HDD is equally impossible on an NVMe drive.
    /// </remarks>
    public static DriveHealthData Interpret(PhysicalDrive drive, RawHealthData raw) => Plausible(drive, InterpretRaw(drive, raw));

    /// <summary>
    /// A channel is used only with its payload. A channel whose data is missing ends up
    /// Unavailable, just like HealthChannel.None. Missing thresholds become empty, so every
    /// Threshold is 0 and no threshold failure can be found.
    /// </summary>
    private static DriveHealthData InterpretRaw(PhysicalDrive drive, RawHealthData raw) => raw.Channel switch
    {
        HealthChannel.NvmeLog when raw.NvmeLog is { } nvme
            => NvmeHealthLogParser.Parse(nvme),

        HealthChannel.RstTranslatedNvme when raw.SmartData is { } smart
            => FromRstTranslation(AtaSmartParser.Parse(smart, raw.SmartThresholds ?? [])),

        HealthChannel.AtaSmart when raw.SmartData is { } smart
            => FromAtaSmart(drive, AtaSmartParser.Parse(smart, raw.SmartThresholds ?? [])),

        _ => DriveHealthData.Unavailable(
            raw.UnavailableReason ?? "Health data isn't available for this drive.",
            raw.UnavailableAdvice),
    };

    /// <remarks>
    /// Intel RST presents an NVMe drive's health log as a SMART-style attribute
    /// table; each field is read back from the attribute id it was placed under.
    /// </remarks>
    private static DriveHealthData FromRstTranslation(IReadOnlyDictionary<int, SmartAttribute> attrs) => new()
    {
        TemperatureCelsius = Get(attrs, 190, x => x.RawLow16, RstSource),
        AvailableSparePercent = Get(attrs, 232, x => x.Current, RstSource),
        LifeRemainingPercent = Get(attrs, 5, x => x.Current, RstSource),
        DataWrittenBytes = Get(attrs, 241, x => x.Raw * NvmeHealthLogParser.DataUnitBytes, RstSource),
        DataReadBytes = Get(attrs, 242, x => x.Raw * NvmeHealthLogParser.DataUnitBytes, RstSource),
        PowerOnHours = Get(attrs, 9, x => x.RawLow32, RstSource),
        PowerCycles = Get(attrs, 12, x => x.RawLow32, RstSource),
        UnsafeShutdowns = Get(attrs, 174, x => x.RawLow32, RstSource),
    };

    /// <summary>
    /// Temperature takes the low byte of the raw value: raw 0x2D0023 gives 0x23, which is 35 °C.
    /// Counters take the low 32 bits. Life remaining is never reported for an HDD, whatever the
    /// vendor rules return.
    /// </summary>
    private static DriveHealthData FromAtaSmart(PhysicalDrive drive, IReadOnlyDictionary<int, SmartAttribute> attrs)
    {
        // Spare capacity, life and data written depend on the model, so they come from the vendor
        // rules rather than fixed ids.
        SataVendorRules rules = SataVendorRules.For(drive.Model);

        (Reading current, Reading? threshold)? spare = rules.Spare(attrs);

        return new DriveHealthData
        {
            AvailableSparePercent = spare?.current,
            AvailableSpareThresholdPercent = spare?.threshold,

            // The low byte holds the current degrees; 190 stands in when 194 is missing.
            TemperatureCelsius = Get(attrs, 194, x => x.Raw & 0xFF, SmartSource)
                ?? Get(attrs, 190, x => x.Raw & 0xFF, SmartSource),

            PowerOnHours = Get(attrs, 9, x => x.RawLow32, SmartSource),
            PowerCycles = Get(attrs, 12, x => x.RawLow32, SmartSource),

            ReallocatedSectors = Get(attrs, 5, x => x.RawLow32, SmartSource),
            PendingSectors = Get(attrs, 197, x => x.RawLow32, SmartSource),
            UncorrectableSectors = Get(attrs, 198, x => x.RawLow32, SmartSource),
            ReportedUncorrectableErrors = Get(attrs, 187, x => x.RawLow32, SmartSource),

            // 192 first, 174 as the fallback.
            UnsafeShutdowns = Get(attrs, 192, x => x.RawLow32, SmartSource)
                ?? Get(attrs, 174, x => x.RawLow32, SmartSource),

            LifeRemainingPercent = drive.Media == DriveMedia.Hdd ? null : rules.LifeRemaining(attrs),
            DataWrittenBytes = rules.DataWritten(attrs),

            // Only pre-failure attributes at or below their own threshold count:
            // that is the drive itself predicting failure.
            ThresholdFailures = attrs.Values
                .Where(x => x.Threshold > 0 && x.Current <= x.Threshold && x.IsPreFailure)
                .Select(x => new SmartThresholdFailure(x.Id, SmartAttributeNames.For(x.Id), x.Current, x.Threshold))
                .ToList(),
        };
    }

    /// <summary>
    /// Drops readings no drive could legitimately report.
    ///
    /// <para>The lifetime byte totals are checked: a negative value, or one past
    /// <see cref="MaxPlausibleDriveWrites"/> times the capacity, is dropped.</para>
    /// </summary>
    private static DriveHealthData Plausible(PhysicalDrive drive, DriveHealthData data)
    {
        // An unknown capacity (0 or less) gives no limit to judge against.
        if (drive.SizeBytes <= 0)
        {
            return data;   // nothing to judge against; keep what the drive said
        }

        // A multiple of capacity is the only standard that works for every
        // drive: a fixed ceiling is too low for a big SSD and too high to
        // catch anything on a 120 GB one.
        long limit = drive.SizeBytes > long.MaxValue / MaxPlausibleDriveWrites
            ? long.MaxValue                      // capacity is so large the limit saturates
            : drive.SizeBytes * MaxPlausibleDriveWrites;

        // On a 500 GB drive the limit is 500e9 × 20,000 = 10^16 bytes. Both above the limit and
        // below zero count as impossible, and a missing reading is never dropped.
        bool exceeds(Reading? reading) => reading is not null && (reading.Value < 0 || reading.Value > limit);

        // When nothing is dropped, the same instance comes back unchanged.
        if (!exceeds(data.DataWrittenBytes) && !exceeds(data.DataReadBytes))
        {
            return data;
        }

        // Every field is copied by hand. A property added to DriveHealthData must be added here
        // too, or it comes back at its default whenever a byte total is dropped.
        return new DriveHealthData
        {
            TemperatureCelsius = data.TemperatureCelsius,
            PowerOnHours = data.PowerOnHours,
            PowerCycles = data.PowerCycles,

            LifeRemainingPercent = data.LifeRemainingPercent,
            AvailableSparePercent = data.AvailableSparePercent,
            AvailableSpareThresholdPercent = data.AvailableSpareThresholdPercent,

            DataWrittenBytes = exceeds(data.DataWrittenBytes) ? null : data.DataWrittenBytes,
            DataReadBytes = exceeds(data.DataReadBytes) ? null : data.DataReadBytes,

            UnsafeShutdowns = data.UnsafeShutdowns,
            MediaErrors = data.MediaErrors,
            CriticalWarning = data.CriticalWarning,

            ReallocatedSectors = data.ReallocatedSectors,
            PendingSectors = data.PendingSectors,
            UncorrectableSectors = data.UncorrectableSectors,
            ReportedUncorrectableErrors = data.ReportedUncorrectableErrors,
            ThresholdFailures = data.ThresholdFailures,

            UnavailableReason = data.UnavailableReason,
            UnavailableAdvice = data.UnavailableAdvice,
        };
    }

    /// <summary>
    /// One metric, or <see langword="null"/> when the drive didn't report the attribute.
    /// </summary>
    internal static Reading? Get(
        IReadOnlyDictionary<int, SmartAttribute> attrs,
        int id,
        Func<SmartAttribute, long> value,
        string source)
        => attrs.TryGetValue(id, out SmartAttribute? attr) ? new Reading(value(attr), $"{source} {id}") : null;
}
