using MaintenanceMachine.Core.Formatting;

namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// Turns raw SMART / NVMe readings into a verdict a non-technical user can act
/// on, along with plain-English reasons for it.
/// </summary>
public static class DriveHealthAnalyzer
{
    /// <summary>At or above this, an SSD is running hot.</summary>
    public const int SsdHotCelsius = 70;

    /// <summary>Spinning drives are less heat-tolerant, so the bar for "too hot" is lower.</summary>
    public const int HddHotCelsius = 55;

    public static DriveAssessment Assess(PhysicalDrive drive, DriveHealthData data)
    {
        // An unavailable reading is expected to carry its reason. Only the advice has a fallback.
        if (!data.IsAvailable)
        {
            return new DriveAssessment(
                DriveVerdict.Unknown,
                "Health data not available",
                [data.UnavailableReason!],
                data.UnavailableAdvice ?? "Nothing to do here. Keep regular backups, as with any drive.");
        }

        // Any concern gives ActNow. Otherwise cautions give Watch, and notes alone give a softer
        // heat-only Watch.
        var concerns = new List<string>();          // Failing
        var cautions = new List<string>();          // Watch
        var notes = new List<string>();             // Heat — Watch on its own

        // --- Critical warning byte (NVMe): the controller's own hard "stop". ---
        bool temperatureWarning = data.CriticalWarning is { Value: (long)NvmeCriticalWarning.Temperature };
        // This matches only when the byte equals the temperature bit alone. If another bit is also
        // set, the else branch makes it a concern, and the temperature is still named in its
        // description.
        if (temperatureWarning)
        {
            // A temperature warning alone is treated as heat, not as failure.
            notes.Add(data.TemperatureCelsius is { } t
                ? $"The drive reports it is outside its safe temperature range ({t.Value} °C). Check that the PC's fans and vents are clear and it isn't near a heater or in direct sun."
                : "The drive reports it is outside its safe temperature range. Check that the PC's fans and vents are clear and it isn't near a heater or in direct sun.");
        }
        else if (data.CriticalWarning is { Value: > 0 } warning)
        {
            concerns.Add(DescribeCriticalWarning((NvmeCriticalWarning)warning.Value));
        }

        // --- Spare capacity: hitting the floor means the drive can no longer remap bad cells. ---
        if (data.AvailableSparePercent is { } spare
            && data.AvailableSpareThresholdPercent is { } spareThreshold
            && spareThreshold.Value > 0
            && spare.Value < spareThreshold.Value)
        {
            // A threshold of 0 means no floor was reported, so the check is skipped. A spare
            // exactly at the threshold is not yet a concern.
            concerns.Add($"Its spare capacity for replacing worn-out cells is down to {spare.Value}%, below the {spareThreshold.Value}% the manufacturer considers safe.");
        }

        // --- The drive's own verdict, even when the NVMe critical byte and the rest look fine. ---
        foreach (SmartThresholdFailure failure in data.ThresholdFailures)
        {
            concerns.Add($"The drive's own self-check says it is failing (\"{failure.Name}\" is at {failure.Current}, its failure threshold is {failure.Threshold}).");
        }

        // --- Unrecoverable read errors: the strongest single SMART signal of impending failure. ---
        if (data.PendingSectors is { } pending && pending.Value > 0)
        {
            // The verb agrees with the count: "1 area ... is", "3 areas ... are".
            concerns.Add($"{Plural.Count(pending.Value, "area")} of the disk could not be read and {(pending.Value == 1 ? "is" : "are")} waiting to be replaced (pending sectors).");
        }

        if (data.UncorrectableSectors is { } uncorrectable && uncorrectable.Value > 0)
        {
            concerns.Add($"{Plural.Count(uncorrectable.Value, "area")} of the disk could not be read or repaired (uncorrectable sectors).");
        }

        // --- Life remaining. ---
        if (data.LifeRemainingPercent is { } life)
        {
            // Life of 10% or less is a concern, 11–30% is a caution, and above 30% says nothing.
            // For example, 30 gives a caution and 31 gives nothing.
            if (life.Value <= 10)
            {
                concerns.Add($"It has about {life.Value}% of its rated life left.");
            }
            else if (life.Value <= 30)
            {
                cautions.Add($"It has used most of its rated life — about {life.Value}% remains.");
            }
        }

        // --- Reallocated sectors: already-replaced bad areas. A handful is normal ageing;
        //     a rising count on a drive that already reported some is the classic failure precursor. ---
        if (data.ReallocatedSectors is { } reallocated && reallocated.Value > 0)
        {
            cautions.Add($"It has replaced {Plural.Count(reallocated.Value, "damaged area")} with spares (reallocated sectors). A few is normal; a growing number is a warning sign.");
        }

        if (data.ReportedUncorrectableErrors is { } reported && reported.Value > 0)
        {
            cautions.Add($"It has reported {Plural.Count(reported.Value, "read error")} it couldn't correct.");
        }

        if (data.MediaErrors is { } mediaErrors && mediaErrors.Value > 0)
        {
            cautions.Add($"It has recorded {Plural.Count(mediaErrors.Value, "data integrity error")}.");
        }

        // --- Temperature. ---
        int hotThreshold = drive.Media == DriveMedia.Hdd ? HddHotCelsius : SsdHotCelsius;
        // This is skipped when the drive already raised its own temperature warning, so heat is
        // not reported twice. Only HDDs use 55 °C; every other media type uses 70 °C.
        if (data.TemperatureCelsius is { } temp && temp.Value >= hotThreshold && !temperatureWarning)
        {
            notes.Add($"It is running hot at {temp.Value} °C. Check that the PC's fans and vents are clear.");
        }

        // Concerns win outright, and the reasons still list the cautions and heat notes after
        // them.
        if (concerns.Count > 0)
        {
            return new DriveAssessment(
                DriveVerdict.ActNow,
                "This drive needs attention now",
                [.. concerns, .. cautions, .. notes],
                "Back up the files on this drive now, then plan to replace it.");
        }

        // Heat with cautions falls through to the next branch, which lists the notes after the
        // cautions.
        if (notes.Count > 0 && cautions.Count == 0)
        {
            // Only heat concerns and nothing else notable — a softer message.
            return new DriveAssessment(
                DriveVerdict.Watch,
                "This drive is running hot",
                notes,
                "Let it cool down: keep the PC's fans and vents clear. Heat shortens a drive's life, but it isn't reporting any other problem.");
        }

        if (cautions.Count > 0)
        {
            return new DriveAssessment(
                DriveVerdict.Watch,
                "Keep an eye on this drive",
                [.. cautions, .. notes],
                "It is still working. Make sure your important files are backed up.");
        }

        return new DriveAssessment(
            DriveVerdict.Good,
            "No problems found",
            ["All of its health readings are normal."],
            "Nothing to do.");
    }

    private static string DescribeCriticalWarning(NvmeCriticalWarning warning)
    {
        List<string> reasons = [];

        if (warning.HasFlag(NvmeCriticalWarning.SpareBelowThreshold))
        {
            reasons.Add("its spare capacity is running out");
        }
        if (warning.HasFlag(NvmeCriticalWarning.Temperature))
        {
            reasons.Add("it is too hot or too cold");
        }
        if (warning.HasFlag(NvmeCriticalWarning.ReliabilityDegraded))
        {
            reasons.Add("its reliability has dropped because of errors");
        }
        if (warning.HasFlag(NvmeCriticalWarning.ReadOnly))
        {
            reasons.Add("it has switched itself to read-only to protect your data");
        }
        if (warning.HasFlag(NvmeCriticalWarning.BackupDeviceFailed))
        {
            reasons.Add("its backup power has failed");
        }

        // If only unnamed bits are set, there is nothing to list, so the sentence stays generic.
        return reasons.Count == 0
            ? "The drive is reporting a critical warning."
            : "The drive is reporting a critical warning: " + string.Join(", ", reasons) + ".";
    }
}
