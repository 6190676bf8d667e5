/*
 * Decodes a raw NVMe health log page into DriveHealthData by reading single bytes and
 * little-endian integers at fixed offsets, and tags every value with the same source label. Each
 * counter is a 128-bit value that is capped to fit a long before any scaling.
 */
using System.Buffers.Binary;

namespace MaintenanceMachine.Core.DriveHealth;

public static class NvmeHealthLogParser
{
    const string Source = "NVMe health log";
    public const long DataUnitBytes = 512_000;
    /// <summary>
    /// This is the largest counter that can be multiplied by DataUnitBytes without going past
    /// long.MaxValue, about 1.8e13 units.
    /// </summary>
    const long MaxCounter = long.MaxValue / DataUnitBytes;

    public static DriveHealthData Parse(ReadOnlySpan<byte> log)
    {
        if (log.Length < 192) throw new ArgumentException("An NVMe health log is 512 bytes.", nameof(log));

        // A raw value of zero kelvin gives a null temperature. Otherwise the value is shifted by
        // 273, so 310 K becomes 37 °C.
        var temperatureKelvin = BinaryPrimitives.ReadUInt16LittleEndian(log[1..]);
        // Byte 5 holds the percentage of life used and can go above 100, so a value of 120 is
        // clamped to 0 remaining rather than -20.
        return new()
        {
            CriticalWarning = new(log[0], Source),
            TemperatureCelsius = temperatureKelvin == 0 ? null : new(temperatureKelvin - 273, Source),
            AvailableSparePercent = new(log[3], Source),
            AvailableSpareThresholdPercent = new(log[4], Source),
            LifeRemainingPercent = new(Math.Max(0, 100 - log[5]), Source),
            DataReadBytes = new(Saturating(Counter(log, 32)) * DataUnitBytes, Source),
            DataWrittenBytes = new(Saturating(Counter(log, 48)) * DataUnitBytes, Source),
            PowerCycles = new(Saturating(Counter(log, 112)), Source),
            PowerOnHours = new(Saturating(Counter(log, 128)), Source),
            UnsafeShutdowns = new(Saturating(Counter(log, 144)), Source),
            MediaErrors = new(Saturating(Counter(log, 160)), Source)
        };
    }

    static UInt128 Counter(ReadOnlySpan<byte> log, int offset) => BinaryPrimitives.ReadUInt128LittleEndian(log.Slice(offset, 16));
    static long Saturating(UInt128 value) => value > (UInt128)MaxCounter ? MaxCounter : (long)value;
}
