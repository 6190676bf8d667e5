/*
 * Maps a drive model string to three lookups over SMART attributes keyed by id: life remaining,
 * data written in bytes, and spare with an optional threshold. Each lookup returns null when its
 * attribute is missing. For checks the branches in order and the first match wins, so the order of
 * the prefix tests decides which rules a model gets.
 */
namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>How one vendor reports its remaining-life story in SMART. Unknown vendors fall back to attribute 231 for life remaining.</summary>
sealed record SataVendorRules(
    Func<IReadOnlyDictionary<int, SmartAttribute>, Reading?> LifeRemaining,
    Func<IReadOnlyDictionary<int, SmartAttribute>, Reading?> DataWritten,
    Func<IReadOnlyDictionary<int, SmartAttribute>, (Reading Current, Reading? Threshold)?> Spare)
{
    const string Source = "SMART attribute";
    /// <summary>
    /// Bytes per raw count: one sector, one GiB, or 32 MiB, depending on how the vendor scales its
    /// data-written attribute.
    /// </summary>
    const long Lba = 512, Gib = 1_073_741_824, ThirtyTwoMib = 33_554_432;
    /// <summary>
    /// All three lookups return null here. Each branch uses `with` to override only the lookups it
    /// knows, so any lookup it leaves alone still yields null.
    /// </summary>
    static readonly SataVendorRules None = new(_ => null, _ => null, _ => null);

    public static SataVendorRules For(string model)
    {
        // Uppercases the model and collapses runs of spaces, so "  Samsung   SSD 860 " becomes
        // "SAMSUNG SSD 860" before the ordinal prefix tests.
        var normalized = string.Join(' ', model.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (normalized.StartsWith("SANDISK X", StringComparison.Ordinal)) // wear at 238
            return None with { LifeRemaining = attributes => Current(attributes, 238) };
        // Samsung is matched anywhere in the string, not only as a prefix.
        if (normalized.Contains("SAMSUNG", StringComparison.Ordinal))
            return None with
            {
                LifeRemaining = attributes => Current(attributes, 177),
                DataWritten = attributes => Raw(attributes, 241, Lba)
            };
        if (normalized.StartsWith("INTEL", StringComparison.Ordinal))
            return None with
            {
                LifeRemaining = attributes => Current(attributes, 233),
                DataWritten = attributes => Raw(attributes, 241, ThirtyTwoMib)
            };
        if (normalized.StartsWith("CRUCIAL", StringComparison.Ordinal)
            || normalized.StartsWith("CT", StringComparison.Ordinal)
            || normalized.StartsWith("MICRON", StringComparison.Ordinal))
            return None with
            {
                LifeRemaining = attributes => Current(attributes, 202),
                DataWritten = attributes => Raw(attributes, 246, Lba)
            };
        if (normalized.StartsWith("WDC WDS", StringComparison.Ordinal)
            || normalized.StartsWith("WDC WDB", StringComparison.Ordinal)
            || normalized.Contains("SANDISK", StringComparison.Ordinal))
            return None with
            {
                DataWritten = attributes => Raw(attributes, 241, Gib),
                Spare = attributes => SpareWithThreshold(attributes, 232)
            };
        if (normalized.StartsWith("PNY", StringComparison.Ordinal))
            return None with
            {
                LifeRemaining = attributes => RawPercent(attributes, 231),
                DataWritten = attributes => Raw(attributes, 241, Gib)
            };
        if (normalized.StartsWith("ST", StringComparison.Ordinal)) // Seagate SATA SSDs and drives.
            return None with { DataWritten = attributes => Raw(attributes, 241, Lba) };
        return None with { LifeRemaining = attributes => Current(attributes, 231) };
    }

    static Reading? Current(IReadOnlyDictionary<int, SmartAttribute> attributes, int id)
        => attributes.TryGetValue(id, out var attribute) ? new(Math.Clamp(attribute.Current, 0, 100), $"{Source} {id}") : null;

    /// <summary>
    /// Only the low 16 bits of the raw value are used, and only when they read as a plausible
    /// percentage. A raw low value of 250 gives no reading.
    /// </summary>
    static Reading? RawPercent(IReadOnlyDictionary<int, SmartAttribute> attributes, int id)
        => attributes.TryGetValue(id, out var attribute) && attribute.RawLow16 <= 100
            ? new(attribute.RawLow16, $"{Source} {id} (raw)") : null;

    /// <summary>
    /// Scales the raw count by the vendor unit. For example, raw 1000 with the Gib unit gives 1000
    /// GiB in bytes.
    /// </summary>
    static Reading? Raw(IReadOnlyDictionary<int, SmartAttribute> attributes, int id, long unit)
        => attributes.TryGetValue(id, out var attribute) ? new(attribute.Raw * unit, $"{Source} {id}") : null;

    /// <summary>
    /// A threshold of zero is treated as no threshold, which leaves only the current spare reading.
    /// </summary>
    static (Reading Current, Reading? Threshold)? SpareWithThreshold(IReadOnlyDictionary<int, SmartAttribute> attributes, int id)
        => attributes.TryGetValue(id, out var attribute)
            ? (new(Math.Clamp(attribute.Current, 0, 100), $"{Source} {id}"),
               attribute.Threshold > 0 ? new Reading(attribute.Threshold, $"{Source} {id} threshold") : null)
            : null;
}
