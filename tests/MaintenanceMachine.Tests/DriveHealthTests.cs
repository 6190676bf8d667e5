using System.Buffers.Binary;
using MaintenanceMachine.Core.DriveHealth;

namespace MaintenanceMachine.Tests;

public class DriveHealthTests
{
    // ---- NVMe SMART / Health Information log page (02h), 512 bytes ----

    [Fact]
    public void Nvme_health_log_is_read_from_its_offsets()
    {
        var page = NvmeLog(critical: 0, kelvin: 310, spare: 100, spareThreshold: 10, used: 3);
        Counter(page, 32, 20_000_000);   // data units read, each 1,000 × 512 bytes
        Counter(page, 48, 15_000_000);   // data units written
        Counter(page, 112, 1_234);       // power cycles
        Counter(page, 128, 5_678);       // power-on hours
        Counter(page, 144, 56);          // unsafe shutdowns
        Counter(page, 160, 2);           // media and data integrity errors

        var data = NvmeHealthLogParser.Parse(page);

        Assert.Equal(37, data.TemperatureCelsius!.Value);
        Assert.Equal((100, 10, 97), (data.AvailableSparePercent!.Value, data.AvailableSpareThresholdPercent!.Value, data.LifeRemainingPercent!.Value));
        Assert.Equal((10_240_000_000_000, 7_680_000_000_000), (data.DataReadBytes!.Value, data.DataWrittenBytes!.Value));
        Assert.Equal((1_234, 5_678, 56, 2), (data.PowerCycles!.Value, data.PowerOnHours!.Value, data.UnsafeShutdowns!.Value, data.MediaErrors!.Value));
        Assert.Equal(new Reading(0, "NVMe health log"), data.CriticalWarning);
    }

    [Fact]
    public void Nvme_worn_out_drive_without_a_sensor_is_read_within_range_and_a_short_page_is_refused()
    {
        // Percentage Used may pass 100; a 128-bit counter may exceed what bytes can hold in a long.
        var page = NvmeLog(critical: 0x04, kelvin: 0, spare: 3, spareThreshold: 10, used: 115);
        page[48 + 15] = 0x01;

        var data = NvmeHealthLogParser.Parse(page);

        Assert.Null(data.TemperatureCelsius);
        Assert.Equal(0, data.LifeRemainingPercent!.Value);
        Assert.Equal(long.MaxValue / 512_000 * 512_000, data.DataWrittenBytes!.Value);
        Assert.Equal(4, data.CriticalWarning!.Value);
        Assert.Throws<ArgumentException>(() => NvmeHealthLogParser.Parse(new byte[64]));
    }

    // ---- ATA SMART READ DATA (D0h) and READ THRESHOLDS (D1h), 512 bytes each ----

    [Fact]
    public void Ata_smart_attributes_are_joined_to_their_thresholds_by_id()
    {
        var data = new byte[512];
        var thresholds = new byte[512];
        data[0] = thresholds[0] = 0x10;   // revision
        Attribute(data, 0, id: 5, flags: 0x0033, current: 100, worst: 100, 8, 0, 0, 0, 0, 0);          // reallocated sectors
        Attribute(data, 1, id: 9, flags: 0x0032, current: 92, worst: 92, 0x39, 0x30, 0, 0, 0, 0);      // power-on hours 12,345
        Attribute(data, 3, id: 194, flags: 0x0022, current: 60, worst: 45, 0x28, 0, 0x14, 0, 0x37, 0); // 40 °C (min 20, max 55)
        Threshold(thresholds, 0, id: 5, value: 10);
        Threshold(thresholds, 1, id: 9, value: 0);
        Threshold(thresholds, 3, id: 194, value: 0);

        var attrs = AtaSmartParser.Parse(data, thresholds);

        Assert.Equal([5, 9, 194], attrs.Keys.Order());
        Assert.Equal(new SmartAttribute(5, 0x0033, 100, 100, 8, 10), attrs[5]);
        Assert.True(attrs[5].IsPreFailure);
        Assert.False(attrs[9].IsPreFailure);
        Assert.Equal(12_345, attrs[9].Raw);
        Assert.Equal((0x0037_0014_0028, 40), (attrs[194].Raw, attrs[194].RawLow16));
        Assert.Equal((60, 45), (attrs[194].Current, attrs[194].Worst));
        Assert.Equal(0, AtaSmartParser.Parse(data, []).Values.Sum(a => a.Threshold));
    }

    private static byte[] NvmeLog(byte critical, ushort kelvin, byte spare, byte spareThreshold, byte used)
    {
        var page = new byte[512];
        page[0] = critical;
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(1), kelvin);
        (page[3], page[4], page[5]) = (spare, spareThreshold, used);
        return page;
    }

    private static void Counter(byte[] page, int offset, ulong value) =>
        BinaryPrimitives.WriteUInt128LittleEndian(page.AsSpan(offset, 16), value);

    /// <summary>One 12-byte entry: id, flags (2), current, worst, raw (6, little-endian), reserved.</summary>
    private static void Attribute(byte[] page, int slot, byte id, ushort flags, byte current, byte worst, params byte[] raw)
    {
        var entry = page.AsSpan(2 + slot * 12, 12);
        entry[0] = id;
        BinaryPrimitives.WriteUInt16LittleEndian(entry[1..], flags);
        (entry[3], entry[4]) = (current, worst);
        raw.CopyTo(entry[5..]);
    }

    /// <summary>One 12-byte threshold entry: id, threshold, reserved.</summary>
    private static void Threshold(byte[] page, int slot, byte id, byte value) =>
        (page[2 + slot * 12], page[3 + slot * 12]) = (id, value);
}
