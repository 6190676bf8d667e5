/*
 * Runs the system info page through the app's own container, with IWindowsQueries answered by
 * RecordedPc, a fixed table of WMI rows and registry values, so each figure on the page, in the
 * insights and in the report can be checked against known input. The main test holds RecordedPc's
 * gate closed while LoadAsync starts, then opens it, to show the read leaves the calling thread.
 * The later tests make the recorded PC refuse classes or change its registry, or hand
 * SystemInsights, MemoryLayout and MemorySpeed snapshots built from Plain with `with` expressions.
 */
using System.Globalization;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.SystemInfo;
using MaintenanceMachine.Core.SystemInfo;
using MaintenanceMachine.Platform.SystemInfo;
using Microsoft.Extensions.DependencyInjection;
using Row = System.Collections.Generic.Dictionary<string, object?>;

namespace MaintenanceMachine.Tests;

/// <summary>
/// The system info page as AddSystemInfo joins it, with only Windows' WMI and registry answers replaced by a
/// recorded PC; then what the reader makes of parts it cannot read, the slips the issue mends, and the memory rules.
/// </summary>
public class SystemInfoTests
{
    /// <summary>
    /// 2^30 bytes; the expected texts divide by this, so 16 GB here means 16 × 2^30 bytes.
    /// </summary>
    private const long GiB = 1L << 30;

    // ---- The job: read the PC, show it, copy and save the report ----

    [Fact]
    public async Task The_page_reads_the_pc_off_the_screen_thread_shows_it_and_copies_and_saves_the_report()
    {
        // An unset gate makes every Query block, so LoadAsync cannot finish until the test opens
        // it.
        var windows = new RecordedPc { Gate = new ManualResetEventSlim(false) };
        var (services, clipboard) = Services(windows);
        using var _ = services;
        var page = services.GetRequiredService<SystemInfoViewModel>();

        // Started before the gate opens; if the read ran on this thread, LoadAsync would block
        // here and the next two checks could not see it unfinished.
        var refresh = page.LoadAsync();
        Assert.False(refresh.IsCompleted);   // the slow read runs elsewhere while the page stays responsive
        Assert.True(page.IsBusy);
        windows.Gate.Set();
        await refresh;
        // WaitedInVain turns true only if some Query timed out at the gate, meaning the read had
        // run on this thread.
        Assert.False(windows.WaitedInVain);

        Assert.True(page.IsLoaded);
        Assert.Equal("Custom-built PC (ASUSTeK COMPUTER INC. PRIME B450M-A)", page.PcName);
        Assert.Equal("Windows 10 Pro 22H2 (build 19045.5737)", page.WindowsLine);
        Assert.Equal("AMD Ryzen 5 3600 6-Core Processor · 6 cores, 12 threads", page.ProcessorText);
        // Two Win32_PhysicalMemory rows of 8 GB give 16 GB, although TotalPhysicalMemory reports
        // 17,101,803,520 bytes.
        Assert.Equal("16 GB · 2 sticks of 8 GB · 2133 MHz", page.MemoryText);
        Assert.Equal("NVIDIA GeForce GTX 1660 · 6 GB", page.GraphicsText);   // the driver's figure, past WMI's 4 GB cap
        // C: is 255,378,829,312 bytes, 237.8 × 2^30, shown as 238 GB, with 15 × 2^30 free; D: is
        // 2,000,396,742,656 bytes, 1.82 × 2^40, shown as 1.8 TB, with exactly 2^40 free.
        Assert.Equal($"C: · 15 GB free of 238 GB{Environment.NewLine}D: Data · 1 TB free of 1.8 TB", page.StorageText);

        Assert.Equal(["Windows", "Memory", "Graphics", "Drives", "Motherboard and BIOS", "Security"], page.Sections.Select(s => s.Title));
        var rows = page.Sections.SelectMany(s => s.Rows).ToDictionary(r => r.Label, r => r.Value);
        Assert.Equal("Yes", rows["Activated"]);
        Assert.Equal("20 days, 3 hours", rows["Running for"]);
        // MaxCapacityEx is 134,217,728, which read as kilobytes is 2^37 bytes, the 128 GB here;
        // two of the four MemoryDevices hold sticks.
        Assert.Equal("2 of 4 used · up to 128 GB", rows["Slots"]);
        // The part number comes back without the trailing space that the Stick rows carry.
        Assert.Equal("8 GB · DDR4 · 2133 MHz (rated 3600 MHz) · Kingston KF436C17BBK2/16", rows["Stick 1"]);
        Assert.Equal("15 GB free of 238 GB · NTFS · Windows", rows["C:"]);
        // IsEnabled_InitialValue is false and the version is the first comma-separated part of
        // SpecVersion "2.0, 0, 1.59".
        Assert.Equal("Off (version 2.0)", rows["TPM (security chip)"]);
        Assert.Equal("Off", rows["Secure Boot"]);
        // This comes from the Invoke answer below: ConversionStatus 2 and EncryptionPercentage 42.
        Assert.Equal("Encrypting (42% encrypted)", rows["BitLocker C:"]);
        Assert.Equal("DIMM_A2 (BANK 1): 8 GB · SMBIOS type 26 (DDR4) · form factor 8 · 2133 MHz · Kingston KF436C17BBK2/16",
            page.Sections[1].Technical![0]);

        // The insights come in this order; the recorded PC is built to trigger these seven.
        Assert.Equal([InsightKind.MemorySlowerThanRated, InsightKind.LowDiskSpace, InsightKind.LongUptime, InsightKind.OldBios,
            InsightKind.SecureBootOff, InsightKind.TpmMissing, InsightKind.Windows10EndOfSupport], page.Insights.Select(i => i.Kind));
        // Of the seven, only the low disk space insight sends the user to the cleanup page.
        Assert.Equal(InsightKind.LowDiskSpace, Assert.Single(page.Insights, i => i.Action == InsightAction.OpenCleanup).Kind);
        // Index 5 is TpmMissing; the chip is there but disabled, so the title speaks of it being
        // off.
        Assert.Equal("The security chip (TPM) is turned off", page.Insights[5].Title);

        // The anonymous report leaves out the PC name and the BIOS serial; the licence line reads
        // "Not licensed" because the test server refuses.
        var anonymous = await new SystemInfoReportSource(page).BuildAsync(includePersonal: false);
        // Labels are left-aligned in 16 characters, so the check matches the exact column layout.
        Assert.Contains($"{"License",-16}Not licensed", anonymous);
        Assert.Contains("- Your memory runs slower than it's rated for: Your memory is running at 2133 MHz", anonymous);
        Assert.Contains("PC name, user name and serial numbers are left out.", anonymous);
        Assert.DoesNotContain("DESKTOP-7QK2M1", anonymous);
        Assert.DoesNotContain("190456789012345", anonymous);

        // Copy and save both read this flag, so the clipboard and the saved file carry the
        // personal fields.
        page.IncludePersonal = true;
        page.CopyReportCommand.Execute(null);
        Assert.Equal("Copied, including your PC name, user name and serial numbers.", page.ReportMessage);
        Assert.Contains($"{"PC name",-16}DESKTOP-7QK2M1", clipboard.Text);
        Assert.Contains($"{"User",-16}{Environment.UserName}", clipboard.Text);
        // The system serial is firmware filler ("Default string"), so the BIOS's serial stands in.
        Assert.Contains($"{"Serial number",-16}190456789012345", clipboard.Text);
        // The note about personal details being left out appears only in the anonymous report.
        Assert.DoesNotContain("left out", clipboard.Text);

        page.SaveReportCommand.Execute(null);
        var files = (SavedFiles)services.GetRequiredService<IFileSaveService>();
        Assert.StartsWith("Maintenance Machine report ", files.Name);
        // The save writes the same text as the copy, since IncludePersonal is still set.
        Assert.Equal(clipboard.Text, files.Text);
        Assert.Equal("Saved to " + SavedFiles.Path, page.ReportMessage);
    }

    // ---- What the reader makes of parts Windows will not give ----

    [Fact]
    public void A_part_that_cannot_be_read_is_left_empty_and_the_rest_still_comes_back()
    {
        // Not elevated: the TPM and BitLocker classes refuse. That is "can't tell", never "no TPM".
        var user = new SystemInfoReader(new RecordedPc { Refused = ["Win32_Tpm", "Win32_EncryptableVolume"] }).Read();
        // A refused class leaves all three TPM fields null, so nothing is claimed about the chip.
        Assert.True(user.Security is { TpmPresent: null, TpmEnabled: null, TpmVersion: null });
        // The volume list still comes back without the refused class, with a null BitLocker state
        // for each drive.
        Assert.Equal([new BitLockerVolume("C:", null), new BitLockerVolume("D:", null)], user.Security.BitLocker);
        Assert.Equal(16 * GiB, user.InstalledMemoryBytes);
        // An unknown TPM raises no TPM insight; only a known absence or a known "off" would.
        Assert.DoesNotContain(SystemInsights.For(user, DateTimeOffset.Now), i => i.Kind == InsightKind.TpmMissing);

        // Elevated, and the TPM class has no instance: there is no TPM.
        var noChip = new SystemInfoReader(new RecordedPc { Tpm = [] }).Read();
        // The class answered with zero rows, which counts as no TPM rather than as unknown.
        Assert.Equal(false, noChip.Security.TpmPresent);
        Assert.Equal("Not found", SystemText.Tpm(noChip.Security));

        // Nothing answers: the read still returns, with nothing claimed.
        var broken = new SystemInfoReader(new RecordedPc { Refused = ["*"] }).Read();
        // The computer name falls back to Environment.MachineName when WMI refuses.
        Assert.Equal(Environment.MachineName, broken.Pc.ComputerName);
        Assert.Equal(SystemText.NotAvailable, broken.Processor.Name);
        Assert.Null(broken.Windows.Activated);
        Assert.Null(broken.MemorySlots);
        Assert.Empty(broken.Memory.Concat<object>(broken.Graphics).Concat(broken.Volumes).Concat(broken.Security.BitLocker));
        Assert.Equal(SystemText.NotAvailable, SystemText.MemoryTotal(broken));
        // With every field unknown, no insight is raised at all.
        Assert.Empty(SystemInsights.For(broken, DateTimeOffset.Now));
    }

    [Fact]
    public void The_home_page_line_names_windows_11_although_its_registry_still_says_windows_10()
    {
        // The other registry values, such as UBR 5737, keep their defaults, so the line ends in
        // build 22631.5737.
        var windows = new RecordedPc();
        windows.Registry["ProductName"] = "Windows 10 Home";
        windows.Registry["CurrentBuildNumber"] = "22631";
        windows.Registry["DisplayVersion"] = "23H2";

        // Build 22631 makes it Windows 11, whatever ProductName says.
        Assert.Equal("Windows 11 Home 23H2 (build 22631.5737)", WindowsVersion.From(windows).ToString());
    }

    // ---- The slips ----

    [Fact]
    public async Task A_pc_that_cannot_be_read_gives_no_report_and_the_page_says_so()
    {
        var clipboard = new CopiedText();
        // Built without the container so that an Unreadable source can be passed in directly.
        var page = new SystemInfoViewModel(new Unreadable(), clipboard, new SavedFiles(), new AppNavigator(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<SystemInfoViewModel>.Instance);

        // A failed read gives a null report and sets the page's message, not an exception.
        Assert.Null(await new SystemInfoReportSource(page).BuildAsync(includePersonal: true));
        Assert.Equal("This PC's specification couldn't be read just now.", page.ReportMessage);
        page.CopyReportCommand.Execute(null);
        // Copying after a failed read leaves the clipboard as it was.
        Assert.Null(clipboard.Text);
    }

    [Theory]
    [InlineData(7.8, false, null)]   // an 8 GB PC whose sticks can't be read: not called "8 GB", not told to get 8 GB
    [InlineData(7.3, false, "It has 7 GB of memory.")]
    [InlineData(4, true, "It has 4 GB of memory.")]
    [InlineData(8, true, null)]
    public void Little_memory_is_said_only_where_the_figure_backs_it(double gib, bool sticksRead, string? expected)
    {
        // For 7.8 this is 8,375,186,227 bytes; when the sticks are read, usable memory is set
        // 200,000,000 bytes lower, as Windows reserves some.
        var bytes = (long)(gib * GiB);
        var pc = sticksRead
            ? Plain with { UsableMemoryBytes = bytes - 200_000_000, Memory = [new MemoryStick(bytes, null, null, null, "DIMM1")] }
            : Plain with { UsableMemoryBytes = bytes };

        var insight = SystemInsights.For(pc, DateTimeOffset.Now).SingleOrDefault(i => i.Kind == InsightKind.LowMemory);

        // Only the sentence before " 8 GB or more" is compared, and a missing insight compares as
        // null; the 4 GB case gives "It has 4 GB of memory.".
        Assert.Equal(expected, insight?.Text.Split(" 8 GB or more")[0]);
    }

    // ---- Memory: what is soldered, what each kind is called, its rated speed ----

    [Fact]
    public void Soldered_memory_is_told_apart_from_sticks_by_its_type_or_its_chip_form_factor()
    {
        // Each module is 8 GB at 4800 MHz; only the SMBIOS type, form factor and maker vary.
        MemoryStick Module(int? type, int? form, string? maker = "Samsung") => new(8 * GiB, 4800, maker, null, "Slot", type, form);
        var lpddr5 = Module(35, null);
        var onBoard = Module(26, 21);         // DDR4 in a BGA package
        var sodimm = Module(26, 12, "Micron");
        // Form factor 0 and a maker differing in case and a trailing space still count as a stick
        // whose maker matches the first one.
        var unknown = Module(26, 0, "micron ");

        var layout = MemoryLayout.For([lpddr5, onBoard, sodimm, unknown]);

        Assert.Equal([lpddr5, onBoard], layout.BuiltIn);
        Assert.Equal([sodimm, unknown], layout.Sticks);
        // 2 × 8 GB built in; the types 35 and 26 differ, so the line names no type.
        Assert.Equal("16 GB · 4800 MHz · Samsung", SystemText.BuiltInMemory(layout));   // the two types differ: no type named
        Assert.Equal("The memory built into the board can't be swapped. The sticks can.", SystemText.MemoryNote(layout));
        Assert.Equal("Micron", MemoryLayout.Common(layout.Sticks, m => m.Maker));
        // One stick with an unknown speed makes the common speed unknown.
        Assert.Null(MemoryLayout.CommonNumber([sodimm, sodimm with { RunningMHz = null }], m => m.RunningMHz));
        // With memory built into the board, no slot count is given.
        Assert.Null(SystemText.MemorySlots(Plain with { Memory = [onBoard, sodimm], MemorySlots = new MemorySlots(2, 64 * GiB) }));
        Assert.True(MemoryLayout.For([]).IsEmpty);
    }

    [Theory]
    [InlineData(2, null)]
    public void Memory_types_are_named_by_the_smbios_code(int code, string? name) => Assert.Equal(name, MemoryLayout.TypeName(code));

    [Theory]
    [InlineData("KVR26S19S8/8", 2666)]
    [InlineData("F4-3600C16D-16GVKC", 3600)]
    [InlineData("M471A1K43DB1-CWE", null)]   // the speed is in a code the part number doesn't spell out
    [InlineData("F4-3601C16D-16GVKC", null)]  // no module is sold at 3601
    [InlineData("  ", null)]
    public void The_rated_speed_is_read_from_the_part_number_only_where_it_says_it_plainly(string part, int? rated) =>
        Assert.Equal(rated, MemorySpeed.FromPartNumber(part));

    /// <summary>
    /// The part number gives a rated speed of 3600, a tenth below which is 3240; 3200 is under it,
    /// 3466 is not.
    /// </summary>
    [Theory]
    [InlineData(3200, true)]
    [InlineData(3466, false)]   // within a tenth of the rated 3600: not worth a BIOS trip
    public void Memory_is_called_slow_only_when_it_runs_well_below_its_rated_speed(int running, bool slow)
    {
        var pc = Plain with { Memory = [new MemoryStick(8 * GiB, running, "Kingston", "KF436C17BBK2/16", "DIMM1")] };

        Assert.Equal(slow, SystemInsights.For(pc, DateTimeOffset.Now).Any(i => i.Kind == InsightKind.MemorySlowerThanRated));
    }

    // ---- The recorded PC and the app's own services ----

    private static readonly SystemSnapshot Plain = new(
        new WindowsInfo("Windows 11 Pro", "24H2", 26100, 4061, null, null, true),
        new PcInfo("Dell Inc.", "OptiPlex 7010", "Dell Inc.", "0MN1TX", "OFFICE-PC", "7XK2M33"),
        new ProcessorInfo("Intel(R) Core(TM) i5-13500", 14, 20, 2500), 16 * GiB, [], [], [],
        new BiosInfo("1.20.0", DateTimeOffset.Now.AddYears(-1), null), new SecurityInfo(true, true, "2.0", true, []), "sam");

    /// <summary>
    /// Registers what the app registers for this page, plus the recorded PC and test clipboard and
    /// file services; the clipboard is also returned so the test can read what was copied.
    /// </summary>
    private static (ServiceProvider Services, CopiedText Clipboard) Services(RecordedPc windows)
    {
        var clipboard = new CopiedText();
        var services = new ServiceCollection().AddLogging().AddLicensing().AddSystemInfo()
            .AddSingleton<IWindowsQueries>(windows)
            .AddSingleton<AppNavigator>()
            .AddSingleton<IClipboardService>(clipboard)
            .AddSingleton<IFileSaveService>(new SavedFiles());
        return (TestSetup.BuildAgainstRefusingServer(services), clipboard);   // the licence is only read; nothing is asked of it
    }

    /// <summary>
    /// Formats a time as the CIM date text WMI uses: the local time, then the offset in signed
    /// minutes, e.g. UTC+2 gives "+120".
    /// </summary>
    private static string Cim(DateTimeOffset time) =>
        time.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + ((int)time.Offset.TotalMinutes).ToString("+000;-000", CultureInfo.InvariantCulture);

    /// <summary>
    /// What WMI and the registry answered on a home-built Windows 10 desktop, 20 days after its last start, read
    /// as administrator: the values typed as WMI hands them out. Classes in <see cref="Refused"/> (or all, "*") fail.
    /// </summary>
    private sealed class RecordedPc : IWindowsQueries
    {
        /// <summary>
        /// Set by default, so only a test that passes its own gate holds the reads.
        /// </summary>
        public ManualResetEventSlim Gate { get; init; } = new(true);
        public bool WaitedInVain { get; private set; }
        public string[] Refused { get; init; } = [];
        /// <summary>
        /// One TPM row that is present but disabled; an empty array means the class has no
        /// instance.
        /// </summary>
        public Row[] Tpm { get; init; } = [new() { ["IsEnabled_InitialValue"] = false, ["SpecVersion"] = "2.0, 0, 1.59" }];

        /// <summary>
        /// Per instance and writable, so a test can change one value before a read.
        /// </summary>
        public Dictionary<string, object> Registry { get; } = new()
        {
            ["ProductName"] = "Windows 10 Pro", ["CurrentBuildNumber"] = "19045", ["DisplayVersion"] = "22H2", ["UBR"] = 5737,
            ["UEFISecureBootEnabled"] = 0, ["DriverDesc"] = "NVIDIA GeForce GTX 1660", ["HardwareInformation.qwMemorySize"] = 6L * GiB,
        };

        /// <summary>
        /// Rebuilt on each access, so the boot time tracks the clock and Tpm uses whatever value
        /// the test set.
        /// </summary>
        private Dictionary<string, Row[]> Wmi => new()
        {
            ["Win32_OperatingSystem"] = [new() { ["SystemDrive"] = "C:", ["InstallDate"] = "20210412093000.000000+120",
                ["LastBootUpTime"] = Cim(DateTimeOffset.Now.AddDays(-20).AddHours(-3)) }],
            ["Win32_ComputerSystem"] = [new() { ["Manufacturer"] = "System manufacturer", ["Model"] = "System Product Name",
                ["Name"] = "DESKTOP-7QK2M1", ["TotalPhysicalMemory"] = 17_101_803_520UL }],
            ["Win32_BaseBoard"] = [new() { ["Manufacturer"] = "ASUSTeK COMPUTER INC.", ["Product"] = "PRIME B450M-A" }],
            ["Win32_ComputerSystemProduct"] = [new() { ["IdentifyingNumber"] = "Default string" }],
            ["Win32_BIOS"] = [new() { ["SMBIOSBIOSVersion"] = "2006", ["ReleaseDate"] = "20190705000000.000000+000", ["SerialNumber"] = "190456789012345" }],
            ["SoftwareLicensingProduct"] = [new() { ["LicenseStatus"] = 1u }],
            ["Win32_Processor"] = [new() { ["Name"] = "AMD Ryzen 5 3600 6-Core Processor", ["NumberOfCores"] = 6u,
                ["NumberOfLogicalProcessors"] = 12u, ["MaxClockSpeed"] = 3600u }],
            ["Win32_PhysicalMemory"] = [Stick("DIMM_A2", "BANK 1"), Stick("DIMM_B2", "BANK 3")],
            ["Win32_PhysicalMemoryArray"] = [new() { ["MemoryDevices"] = (ushort)4, ["MaxCapacityEx"] = 134_217_728UL }],
            ["Win32_VideoController"] = [new() { ["Name"] = "NVIDIA GeForce GTX 1660", ["DriverVersion"] = "31.0.15.5222",
                ["DriverDate"] = "20240314000000.000000-000", ["AdapterRAM"] = 4_293_918_720u }],
            ["Win32_LogicalDisk"] =
            [
                new() { ["DeviceID"] = "C:", ["VolumeName"] = "", ["FileSystem"] = "NTFS", ["Size"] = 255_378_829_312UL, ["FreeSpace"] = 16_106_127_360UL },
                new() { ["DeviceID"] = "D:", ["VolumeName"] = "Data", ["FileSystem"] = "NTFS", ["Size"] = 2_000_396_742_656UL, ["FreeSpace"] = 1UL << 40 },
            ],
            ["Win32_Tpm"] = Tpm,
            ["Win32_EncryptableVolume"] = [new() { ["DriveLetter"] = "C:", ["DeviceID"] = @"\\?\Volume{3f1c9a7e-0000-0000-0000-100000000000}\", ["ProtectionStatus"] = 0u }],
        };

        /// <summary>
        /// The part number carries a trailing space and the capacity is a ulong, as WMI returns
        /// them.
        /// </summary>
        private static Row Stick(string slot, string bank) => new()
        {
            ["Capacity"] = 8UL * (ulong)GiB, ["ConfiguredClockSpeed"] = 2133u, ["Manufacturer"] = "Kingston", ["PartNumber"] = "KF436C17BBK2/16 ",
            ["DeviceLocator"] = slot, ["BankLabel"] = bank, ["SMBIOSMemoryType"] = 26u, ["FormFactor"] = (ushort)8,
        };

        public IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string scope, string wql)
        {
            // Read on the thread that opens the gate, the wait would never end: it gives up once and says so.
            if (!Gate.Wait(TimeSpan.FromSeconds(5)))
            {
                // Set before opening the gate, so only the first stuck query waits out the five
                // seconds.
                WaitedInVain = true;
                Gate.Set();
            }
            // The class name is the word after FROM in the WQL.
            var wmiClass = wql.Split(' ')[Array.IndexOf(wql.Split(' '), "FROM") + 1];
            Refuse(wmiClass);
            // A class missing from the table throws KeyNotFoundException.
            return Wmi[wmiClass];
        }

        public IReadOnlyDictionary<string, object?> Invoke(string scope, string objectPath, string method)
        {
            Refuse("*");
            // DeviceID's backslashes must be doubled and the value quoted inside the object path.
            Assert.Equal(@"Win32_EncryptableVolume.DeviceID=""\\\\?\\Volume{3f1c9a7e-0000-0000-0000-100000000000}\\""", objectPath);
            return new Row { ["ConversionStatus"] = 2u, ["EncryptionPercentage"] = 42u };
        }

        public object? Value(string key, string name)
        {
            // The registry answers one value per name, whatever key is asked; an unknown name
            // gives null.
            Refuse("*");
            return Registry.GetValueOrDefault(name);
        }

        public IReadOnlyList<string> SubKeys(string key)
        {
            // Every key has the same single subkey, so the reader finds the graphics driver values
            // under it.
            Refuse("*");
            return ["0000"];
        }

        private void Refuse(string what)
        {
            // Invoke, Value and SubKeys pass "*", so they fail only when everything is refused.
            if (Refused.Contains(what) || Refused.Contains("*"))
                throw new UnauthorizedAccessException("Access denied");
        }
    }

    private sealed class Unreadable : ISystemInfoSource
    {
        /// <summary>
        /// Every read throws, so the page can never get a snapshot.
        /// </summary>
        public SystemSnapshot Read() => throw new InvalidOperationException("Invalid class");
    }
}
