/*
 * Builds attributes keyed by ID from a data buffer and a threshold buffer, each read as up to 30
 * 12-byte entries after a 2-byte header; thresholds are collected first and matched by ID.
 */
namespace MaintenanceMachine.Core.DriveHealth;

public sealed record SmartAttribute(int Id, int Flags, int Current, int Worst,
                                    long Raw, int Threshold)
{
    public long RawLow16 => Raw & 0xFFFF;
    public long RawLow32 => Raw & 0xFFFFFFFF;
    public bool IsPreFailure => (Flags & 0x0001) != 0;
}

public static class AtaSmartParser
{
    private const int TableOffset = 2;
    private const int EntrySize = 12;
    private const int MaxEntries = 30;

    public static IReadOnlyDictionary<int, SmartAttribute> Parse(
        ReadOnlySpan<byte> data, ReadOnlySpan<byte> thresholds)
    {
        var thr = new Dictionary<int, int>();
        // Only bytes 0 and 1 of a threshold entry are read, so only those two bytes must fit.
        for (var i = 0; i < MaxEntries && TableOffset + i * EntrySize + 1 < thresholds.Length; i++)
        {
            var o = thresholds.Slice(TableOffset + i * EntrySize);
            if (o[0] != 0) thr[o[0]] = o[1];
        }

        var attrs = new Dictionary<int, SmartAttribute>();
        for (var i = 0; i < MaxEntries && TableOffset + (i + 1) * EntrySize <= data.Length; i++)
        {
            var o = data.Slice(TableOffset + i * EntrySize, EntrySize);
            var id = o[0];
            if (id == 0) continue;

            long raw = 0;
            // Bytes 5 to 10 are little-endian: o[10] is shifted in first and ends up most
            // significant.
            for (var j = 5; j >= 0; j--)
                raw = (raw << 8) | o[5 + j];

            // A repeated ID overwrites earlier ones, and an ID with no threshold gets 0.
            attrs[id] = new SmartAttribute(
                id,
                Flags:     o[1] | (o[2] << 8),
                Current:   o[3],
                Worst:     o[4],
                Raw:       raw,
                Threshold: thr.GetValueOrDefault(id));
        }

        return attrs;
    }
}
