/*
 * Checks drive health reading at three levels. The NVMe health log and ATA SMART parsers are fed
 * hand-built 512-byte pages. The drive health page is wired by AddDriveHealth with a recorded
 * source in place of the Windows reader. The analyzer and interpreter rules are then tried one
 * case at a time. Helpers write each field at the offset the parsers read, so inputs are plain
 * numbers and expected results follow by arithmetic. RecordedDrives replays raw data per drive,
 * logs which drives were read and can throw for one, so order and failure handling are checked
 * without hardware.
 */
using System.Buffers.Binary;
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.DriveHealth;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.Tests;

/// <summary>
/// Parser tests: bytes in, typed readings out, with no services involved.
/// </summary>
public class DriveHealthTests
{
    // ---- NVMe SMART / Health Information log page (02h), 512 bytes ----

    [Fact]
    public void Nvme_health_log_is_read_from_its_offsets()
    {
        // 310 K less 273 is 37 °C. Percentage Used of 3 leaves 97 % life, while spare and spare
        // threshold come back as written.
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
        // Each data unit is 512,000 bytes. So 20,000,000 units read make 10,240,000,000,000 bytes
        // and 15,000,000 written make 7,680,000,000,000.
        Assert.Equal((10_240_000_000_000, 7_680_000_000_000), (data.DataReadBytes!.Value, data.DataWrittenBytes!.Value));
        Assert.Equal((1_234, 5_678, 56, 2), (data.PowerCycles!.Value, data.PowerOnHours!.Value, data.UnsafeShutdowns!.Value, data.MediaErrors!.Value));
        // The warning is a Reading tagged with its source, so a zero warning is still reported
        // rather than left null.
        Assert.Equal(new Reading(0, "NVMe health log"), data.CriticalWarning);
    }

    [Fact]
    public void Nvme_worn_out_drive_without_a_sensor_is_read_within_range_and_a_short_page_is_refused()
    {
        // Percentage Used may pass 100; a 128-bit counter may exceed what bytes can hold in a long.
        var page = NvmeLog(critical: 0x04, kelvin: 0, spare: 3, spareThreshold: 10, used: 115);
        // Sets the top byte of the 16-byte data-written counter, making the byte total far larger
        // than a long can hold.
        page[48 + 15] = 0x01;

        var data = NvmeHealthLogParser.Parse(page);

        // A temperature of 0 K is taken as no sensor and comes back null.
        Assert.Null(data.TemperatureCelsius);
        // 115 % used would give negative life; it is clamped to 0.
        Assert.Equal(0, data.LifeRemainingPercent!.Value);
        // The overflowing total saturates at the largest whole number of 512,000-byte units that
        // fits in a long, not at long.MaxValue itself.
        Assert.Equal(long.MaxValue / 512_000 * 512_000, data.DataWrittenBytes!.Value);
        Assert.Equal(4, data.CriticalWarning!.Value);
        // A 64-byte buffer is rejected up front with ArgumentException.
        Assert.Throws<ArgumentException>(() => NvmeHealthLogParser.Parse(new byte[64]));
    }

    // ---- ATA SMART READ DATA (D0h) and READ THRESHOLDS (D1h), 512 bytes each ----

    [Fact]
    public void Ata_smart_attributes_are_joined_to_their_thresholds_by_id()
    {
        // Both sectors keep a revision byte at 0 and entries from offset 2. Slot 2 is left all
        // zero, and the keys show the parser skips it.
        var data = new byte[512];
        var thresholds = new byte[512];
        data[0] = thresholds[0] = 0x10;   // revision
        // Flags 0x0033 has bit 0 set, which SMART uses to mark a pre-failure attribute; 0x0032
        // lacks it, so attribute 9 is advisory.
        Attribute(data, 0, id: 5, flags: 0x0033, current: 100, worst: 100, 8, 0, 0, 0, 0, 0);          // reallocated sectors
        Attribute(data, 1, id: 9, flags: 0x0032, current: 92, worst: 92, 0x39, 0x30, 0, 0, 0, 0);      // power-on hours 12,345
        Attribute(data, 3, id: 194, flags: 0x0022, current: 60, worst: 45, 0x28, 0, 0x14, 0, 0x37, 0); // 40 °C (min 20, max 55)
        Threshold(thresholds, 0, id: 5, value: 10);
        Threshold(thresholds, 1, id: 9, value: 0);
        Threshold(thresholds, 3, id: 194, value: 0);

        // Data and thresholds are joined by attribute id, not by slot.
        var attrs = AtaSmartParser.Parse(data, thresholds);

        Assert.Equal([5, 9, 194], attrs.Keys.Order());
        Assert.Equal(new SmartAttribute(5, 0x0033, 100, 100, 8, 10), attrs[5]);
        Assert.True(attrs[5].IsPreFailure);
        Assert.False(attrs[9].IsPreFailure);
        // Raw bytes 0x39, 0x30 read little-endian give 0x3039, which is 12,345.
        Assert.Equal(12_345, attrs[9].Raw);
        // Raw keeps all six bytes, so 194 holds 0x28, 0x14 and 0x37 in its low, middle and high
        // words. RawLow16 gives only the current reading, 0x28 = 40.
        Assert.Equal((0x0037_0014_0028, 40), (attrs[194].Raw, attrs[194].RawLow16));
        Assert.Equal((60, 45), (attrs[194].Current, attrs[194].Worst));
        // With an empty thresholds buffer every threshold reads as zero instead of the parse
        // failing.
        Assert.Equal(0, AtaSmartParser.Parse(data, []).Values.Sum(a => a.Threshold));
    }

    /// <summary>
    /// Sets only the first six bytes: warning, two-byte Kelvin temperature, spare, spare threshold
    /// and percentage used. All counters stay zero unless Counter writes them.
    /// </summary>
    private static byte[] NvmeLog(byte critical, ushort kelvin, byte spare, byte spareThreshold, byte used)
    {
        var page = new byte[512];
        page[0] = critical;
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(1), kelvin);
        (page[3], page[4], page[5]) = (spare, spareThreshold, used);
        return page;
    }

    /// <summary>
    /// Writes a full 16-byte little-endian counter, so the upper eight bytes are cleared along with
    /// the ulong written.
    /// </summary>
    private static void Counter(byte[] page, int offset, ulong value) =>
        BinaryPrimitives.WriteUInt128LittleEndian(page.AsSpan(offset, 16), value);

    /// <summary>One 12-byte entry: id, flags (2), current, worst, raw (6, little-endian), reserved.</summary>
    private static void Attribute(byte[] page, int slot, byte id, ushort flags, byte current, byte worst, params byte[] raw)
    {
        // Slot n starts at byte 2 + 12n, and Threshold uses the same slot layout. Raw is copied
        // from entry offset 5, so six bytes fill the entry up to its reserved last byte.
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

/// <summary>
/// The drive health page as AddDriveHealth joins it, with only the Windows reader replaced, then the
/// rules that decide each verdict and the vendor rules that read a SATA SSD's wear.
/// </summary>
public class DriveHealthJobTests
{
    /// <summary>
    /// Three fixed drives cover the three channels: an NVMe SSD read through its health log, a SATA
    /// hard disk read through SMART, and a removable USB stick with no channel. They compare by
    /// value, so they work as dictionary keys and can be varied with with-expressions.
    /// </summary>
    private static readonly PhysicalDrive Nvme = new(0, "Samsung SSD 980 PRO 1TB", "5B2QGXA7", "S5GXNF0R123456", DriveBus.Nvme,
        DriveMedia.Ssd, 1_000_204_886_016, IsNvme: true, IsRaidVolume: false, DriveLetters: ["C:"]);

    private static readonly PhysicalDrive Hdd = new(1, "WDC WD10EZEX-08WN4A0", "01.01A01", "WD-WCC6Y0ABCDEF", DriveBus.Sata,
        DriveMedia.Hdd, 1_000_204_886_016, IsNvme: false, IsRaidVolume: false, DriveLetters: ["D:"]);

    private static readonly PhysicalDrive UsbStick = new(2, "SanDisk Cruzer Blade", "1.00", "4C530001", DriveBus.Usb,
        DriveMedia.Unknown, 32_000_000_000, IsNvme: false, IsRaidVolume: false, DriveLetters: ["E:"], IsRemovable: true);

    /// <summary>An NVMe health log as the drive hands it out: 37 °C, full spare, 3 % used, 5.12 TB written, 1,234 hours.</summary>
    private static readonly byte[] NvmeLog = Log(kelvin: 310, spare: 100, spareThreshold: 10, used: 3);

    /// <summary>The HDD's SMART attribute table (id, flags, current, worst, raw): 8 reallocated sectors, 41 °C.</summary>
    private static readonly byte[] HddSmart = Table(
        "01 2F00 C8 C8 000000000000", "05 3300 C8 C8 080000000000", "09 3200 4A 4A 204E00000000",
        "0C 3200 64 64 B20100000000", "C2 2200 6A 5E 290000000000", "C5 3200 C8 C8 000000000000", "C6 3000 C8 C8 000000000000");

    /// <summary>
    /// Only these ids get thresholds; the rest of the sector stays zero.
    /// </summary>
    private static readonly byte[] HddThresholds = Thresholds((0x01, 51), (0x05, 140), (0xC5, 0), (0xC6, 0));

    /// <summary>
    /// Verdicts follow the source's drive order. The NVMe drive is Good, and the hard disk is Watch
    /// because of its 8 reallocated sectors. The USB stick, with no channel, is Unknown. The view
    /// model is resolved once to prove it is registered, then made with ActivatorUtilities so the
    /// export folder can be passed as an extra constructor argument.
    /// </summary>
    [Fact]
    public async Task Refresh_reads_every_drive_into_a_card_and_export_writes_what_was_read()
    {
        var services = new ServiceCollection().AddLogging().AddDriveHealth()
            .AddSingleton<IDriveHealthSource>(new RecordedDrives(new()
            {
                [Nvme] = new(HealthChannel.NvmeLog, NvmeLog: NvmeLog),
                [Hdd] = new(HealthChannel.AtaSmart, SmartData: HddSmart, SmartThresholds: HddThresholds),
                [UsbStick] = new(HealthChannel.None),
            }))
            .BuildServiceProvider();
        Assert.NotNull(services.GetRequiredService<DriveHealthViewModel>());
        var folder = Directory.CreateTempSubdirectory("mm-drive-export-").FullName;
        var page = ActivatorUtilities.CreateInstance<DriveHealthViewModel>(services, folder);
        var changed = new List<string?>();
        page.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await page.RefreshCommand.ExecuteAsync(null);

        Assert.Equal([DriveVerdict.Good, DriveVerdict.Watch, DriveVerdict.Unknown], page.Drives.Select(d => d.Verdict));
        Assert.Equal("1 drive is worth keeping an eye on.", page.Summary);
        Assert.Contains(nameof(page.HasLoaded), changed);
        Assert.True(page.HasLoaded);
        Assert.Null(page.Tracker);

        var (nvme, hdd, usb) = (page.Drives[0], page.Drives[1], page.Drives[2]);
        Assert.Equal("Healthy · 97% life left", nvme.VerdictText);
        Assert.Contains(nvme.AllReadings, r => r is { Label: "Temperature", Value: "37 °C" });
        Assert.Equal("Read from the drive's NVMe health log.", nvme.ChannelText);
        Assert.Contains(hdd.AllReadings, r => r is { Label: "Reallocated sectors", Value: "8", Source: "SMART attribute 5" });
        Assert.Contains(hdd.AllReadings, r => r is { Label: "Temperature", Value: "41 °C" });
        // A hard disk has no wear figure, so no life-remaining stat is shown.
        Assert.DoesNotContain(hdd.Stats, s => s.Label == "Life remaining");
        Assert.Equal("Keep an eye on this drive", hdd.Headline);
        // The USB card's only reason is the after-reading explanation, since reading it yielded no
        // channel.
        Assert.Equal(NoHealthDataExplanation.AfterReadingFailed(UsbStick).Reason, Assert.Single(usb.Reasons));
        Assert.False(usb.HasStats);

        page.ExportCommand.Execute(null);

        var export = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "Drive health *.json")));
        // Raw bytes go into the export as hex, so a saved report keeps what each drive returned,
        // not only the verdict.
        Assert.Contains(Convert.ToHexString(NvmeLog), export);
        Assert.Contains(Convert.ToHexString(HddSmart), export);
        Assert.Contains("\"Verdict\": \"Watch\"", export);
        // Serials are cut to their last four characters; 3456 ends the NVMe drive's serial.
        Assert.Contains("\"SerialNumber\": \"3456\"", export);
        Assert.StartsWith("Saved to ", page.ExportMessage);
    }

    /// <summary>
    /// A file sits where the export folder's parent should be, so creating the folder fails and the
    /// page must turn that into a message.
    /// </summary>
    [Fact]
    public async Task Export_to_a_folder_that_cannot_be_made_says_so_instead_of_throwing()
    {
        var blocker = Path.Combine(Directory.CreateTempSubdirectory("mm-drive-").FullName, "a file");
        File.WriteAllText(blocker, "");
        var services = new ServiceCollection().AddLogging().AddDriveHealth()
            .AddSingleton<IDriveHealthSource>(new RecordedDrives(new() { [Nvme] = new(HealthChannel.NvmeLog, NvmeLog: NvmeLog) }))
            .BuildServiceProvider();
        var page = ActivatorUtilities.CreateInstance<DriveHealthViewModel>(services, Path.Combine(blocker, "export"));
        await page.RefreshCommand.ExecuteAsync(null);

        page.ExportCommand.Execute(null);

        Assert.StartsWith("Couldn't save the report: ", page.ExportMessage);
    }

    /// <summary>
    /// A drive on the virtual bus is explained before any read. Asked stays empty, and both the raw
    /// reason and the assessment's advice come from BeforeReading.
    /// </summary>
    [Fact]
    public void Scanner_explains_a_drive_with_no_health_data_of_its_own_without_reading_it()
    {
        var vhd = Nvme with { Number = 3, Bus = DriveBus.Virtual, IsNvme = false };
        var source = new RecordedDrives(new() { [vhd] = new(HealthChannel.None) });

        var report = Assert.Single(new DriveHealthScanner(source).Scan());

        Assert.Empty(source.Asked);
        Assert.Equal(NoHealthDataExplanation.BeforeReading(vhd)!.Reason, report.Raw.UnavailableReason);
        Assert.Equal(NoHealthDataExplanation.BeforeReading(vhd)!.Advice, report.Assessment.Advice);
    }

    /// <summary>
    /// Reading the hard disk throws, and the exception message becomes its first reason. The NVMe
    /// drive is still read and comes out Good.
    /// </summary>
    [Fact]
    public void Scanner_keeps_going_when_one_drive_refuses_to_be_read()
    {
        var source = new RecordedDrives(new() { [Hdd] = new(HealthChannel.None), [Nvme] = new(HealthChannel.NvmeLog, NvmeLog: NvmeLog) })
        {
            Refuses = Hdd,
        };

        var reports = new DriveHealthScanner(source).Scan();

        Assert.Equal("The drive could not be read: Access is denied.", reports[0].Assessment.Reasons[0]);
        Assert.Equal(DriveVerdict.Good, reports[1].Assessment.Verdict);
    }

    // ---- The analyzer's rules -------------------------------------------------------------------

    [Fact]
    public void A_prefailure_attribute_at_its_threshold_acts_now_but_an_advisory_one_does_not()
    {
        // 05 (pre-failure) has fallen to its threshold; 194 (advisory) sits below its own.
        var smart = Table("05 3300 8C 8C 100000000000", "C2 2200 14 14 280000000000");
        // Pre-failure attribute 5 at its threshold counts as a failure; advisory 194 below its own
        // threshold does not. So the single failure is reallocated sectors and the verdict is
        // ActNow.
        var data = Interpret(Hdd, smart, Thresholds((0x05, 140), (0xC2, 30)));

        var failure = Assert.Single(data.ThresholdFailures);
        Assert.Equal("Reallocated sectors", failure.Name);
        Assert.Equal(DriveVerdict.ActNow, DriveHealthAnalyzer.Assess(Hdd, data).Verdict);
    }

    /// <summary>
    /// Spare acts now only when strictly below its threshold: 9 of 10 acts now, 10 of 10 is Good.
    /// </summary>
    [Theory]
    [InlineData(9, 10, DriveVerdict.ActNow)]
    [InlineData(10, 10, DriveVerdict.Good)]
    public void Spare_below_its_threshold_acts_now(int spare, int threshold, DriveVerdict expected)
        => Assert.Equal(expected, Verdict(Nvme, new() { AvailableSparePercent = R(spare), AvailableSpareThresholdPercent = R(threshold) }));

    /// <summary>
    /// Both bounds are inclusive: 10 % left acts now, 30 % is watched and 31 % is Good.
    /// </summary>
    [Theory]
    [InlineData(10, DriveVerdict.ActNow)]
    [InlineData(30, DriveVerdict.Watch)]
    [InlineData(31, DriveVerdict.Good)]
    public void Wear_acts_now_at_ten_percent_left_and_is_watched_at_thirty(int life, DriveVerdict expected)
        => Assert.Equal(expected, Verdict(Nvme, new() { LifeRemainingPercent = R(life) }));

    /// <summary>
    /// Any pending sector acts now, while three reallocated ones are only watched.
    /// </summary>
    [Fact]
    public void Pending_sectors_act_now_while_reallocated_ones_are_watched()
    {
        Assert.Equal(DriveVerdict.ActNow, Verdict(Hdd, new() { PendingSectors = R(1), ReallocatedSectors = R(0) }));
        Assert.Equal(DriveVerdict.Watch, Verdict(Hdd, new() { PendingSectors = R(0), ReallocatedSectors = R(3) }));
    }

    /// <summary>
    /// The same 55 °C is watched on a hard disk but Good on an SSD, which is watched only when
    /// hotter, such as at 70 °C.
    /// </summary>
    [Theory]
    [InlineData(DriveMedia.Hdd, 55, DriveVerdict.Watch)]
    [InlineData(DriveMedia.Ssd, 55, DriveVerdict.Good)]
    [InlineData(DriveMedia.Ssd, 70, DriveVerdict.Watch)]
    public void Heat_is_judged_by_the_kind_of_drive(DriveMedia media, int celsius, DriveVerdict expected)
        => Assert.Equal(expected, Verdict(Nvme with { Media = media }, new() { TemperatureCelsius = R(celsius) }));

    /// <summary>
    /// The warning is a bit field. 0x02 alone is the temperature bit and is only watched; 0x04
    /// means reliability degraded and acts now, also when combined with heat as 0x06.
    /// </summary>
    [Theory]
    [InlineData(0x02, DriveVerdict.Watch)]  // temperature alone is heat, not failure
    [InlineData(0x04, DriveVerdict.ActNow)] // reliability degraded
    [InlineData(0x06, DriveVerdict.ActNow)]
    public void An_nvme_critical_warning_acts_now_unless_it_is_only_heat(int warning, DriveVerdict expected)
        => Assert.Equal(expected, Verdict(Nvme, new() { CriticalWarning = R(warning) }));

    // ---- Vendor rules: where a SATA SSD keeps its wear and its lifetime writes -----------------------

    /// <summary>Every vendor's wear and write attribute at once, each with its own value.</summary>
    private static readonly byte[] EveryVendor = Table(
        "B1 1300 5B 5B 000000000000", "CA 3000 5C 5C 000000000000", "E7 3200 5D 5D 580000000000",
        "E9 3200 5E 5E 000000000000", "EE 3200 5F 5F 000000000000", "F1 3200 64 64 E80300000000",
        "F6 3200 64 64 D00700000000", "E8 3200 04 04 000000000000");

    /// <summary>
    /// Each model is read as a SATA SSD over the same table with no thresholds, and each attribute
    /// there holds a distinct value. A rule reading the wrong attribute would therefore give a
    /// wrong number. Expected life is the vendor's wear attribute; written bytes are its raw count
    /// times the vendor's unit. Null means the rule leaves that figure unknown.
    /// </summary>
    [Theory]
    [InlineData("Samsung SSD 870 EVO 1TB", 91L, 1000L * 512)]
    [InlineData("INTEL SSDSC2KW256G8", 94L, 1000L * 33_554_432)]
    [InlineData("CT500MX500SSD1", 92L, 2000L * 512)]
    [InlineData("WDC WDS500G2B0A-00SM50", null, 1000L * 1_073_741_824)]
    [InlineData("SanDisk X400 256GB", 95L, null)]
    [InlineData("PNY CS900 240GB SSD", 88L, 1000L * 1_073_741_824)]
    [InlineData("ST500LM034", null, 1000L * 512)]
    [InlineData("KINGSTON SA400S37240G", 93L, null)]
    public void Vendor_rules_read_wear_and_writes_from_the_vendors_own_attributes(string model, long? life, long? written)
    {
        var data = Interpret(Hdd with { Model = model, Media = DriveMedia.Ssd }, EveryVendor, []);

        Assert.Equal(life, data.LifeRemainingPercent?.Value);
        Assert.Equal(written, data.DataWrittenBytes?.Value);
    }

    [Fact]
    public void A_western_digital_ssd_below_its_spare_threshold_acts_now_and_a_hard_disk_reports_no_wear()
    {
        // Spare comes from the vendor's spare attribute, 4 % against a threshold of 10, so the
        // spare rule acts now.
        var wd = Hdd with { Model = "WDC WDS100T2B0A", Media = DriveMedia.Ssd };
        var data = Interpret(wd, EveryVendor, Thresholds((0xE8, 10)));

        Assert.Equal((4L, 10L), (data.AvailableSparePercent!.Value, data.AvailableSpareThresholdPercent!.Value));
        Assert.Equal(DriveVerdict.ActNow, DriveHealthAnalyzer.Assess(wd, data).Verdict);
        // Left as a hard disk, the same model and table yield no life remaining, so wear rules
        // apply only to SSD media.
        Assert.Null(Interpret(Hdd with { Model = "KINGSTON SA400S37240G" }, EveryVendor, []).LifeRemainingPercent);
    }

    // ---- Recorded bytes and the reader that replays them ---------------------------------------------

    private static Reading R(long value) => new(value, "test");

    /// <summary>
    /// Verdict alone, for the one-line rule theories.
    /// </summary>
    private static DriveVerdict Verdict(PhysicalDrive drive, DriveHealthData data) => DriveHealthAnalyzer.Assess(drive, data).Verdict;

    /// <summary>
    /// Passes a SMART sector pair through the interpreter as if read from the drive.
    /// </summary>
    private static DriveHealthData Interpret(PhysicalDrive drive, byte[] smart, byte[] thresholds)
        => DriveHealthInterpreter.Interpret(drive, new RawHealthData(HealthChannel.AtaSmart, SmartData: smart, SmartThresholds: thresholds));

    /// <summary>
    /// Writes the data-written and power-on counters as 64-bit values with their upper halves zero.
    /// 10,000,000 units of 512,000 bytes come to 5.12 TB.
    /// </summary>
    private static byte[] Log(int kelvin, byte spare, byte spareThreshold, byte used)
    {
        var log = new byte[512];
        BinaryPrimitives.WriteUInt16LittleEndian(log.AsSpan(1), (ushort)kelvin);
        (log[3], log[4], log[5]) = (spare, spareThreshold, used);
        BinaryPrimitives.WriteInt64LittleEndian(log.AsSpan(48), 10_000_000); // data units written (512,000 bytes each)
        BinaryPrimitives.WriteInt64LittleEndian(log.AsSpan(128), 1234);      // power-on hours
        return log;
    }

    /// <summary>A SMART data sector: revision, then 12-byte entries (the last, reserved byte left zero).</summary>
    private static byte[] Table(params string[] entries)
    {
        // Each hex string holds an entry's 11 meaningful bytes in stored order, flags low byte
        // first. Spaces are stripped before decoding, and entries go from offset 2 at 12 bytes
        // apiece.
        var sector = new byte[512];
        sector[0] = 0x10;
        for (var i = 0; i < entries.Length; i++)
            Convert.FromHexString(entries[i].Replace(" ", "")).CopyTo(sector, 2 + 12 * i);
        return sector;
    }

    /// <summary>
    /// No revision byte is set; id and threshold start each 12-byte slot from offset 2.
    /// </summary>
    private static byte[] Thresholds(params (byte Id, byte Threshold)[] entries)
    {
        var sector = new byte[512];
        for (var i = 0; i < entries.Length; i++)
            (sector[2 + 12 * i], sector[3 + 12 * i]) = entries[i];
        return sector;
    }

    /// <summary>Stands in for the Windows reader: hands back recorded raw health data per drive.</summary>
    private sealed class RecordedDrives(Dictionary<PhysicalDrive, RawHealthData> drives) : IDriveHealthSource
    {
        /// <summary>
        /// Every drive Read was called for, in order; the scanner test checks it stays empty.
        /// </summary>
        public List<PhysicalDrive> Asked { get; } = [];

        /// <summary>
        /// Drive whose read throws UnauthorizedAccessException, for the failure test.
        /// </summary>
        public PhysicalDrive? Refuses { get; init; }

        public IReadOnlyList<PhysicalDrive> ListDrives() => [.. drives.Keys];

        /// <summary>
        /// Implemented explicitly, so reads go only through the interface; each is logged before it
        /// may throw.
        /// </summary>
        RawHealthData IDriveHealthSource.Read(PhysicalDrive drive)
        {
            Asked.Add(drive);
            // A drive missing from the dictionary throws KeyNotFoundException.
            return drive == Refuses ? throw new UnauthorizedAccessException("Access is denied.") : drives[drive];
        }
    }
}
