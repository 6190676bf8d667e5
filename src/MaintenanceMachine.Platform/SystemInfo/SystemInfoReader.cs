using System.Globalization;
using MaintenanceMachine.Core.SystemInfo;
using Row = System.Collections.Generic.IReadOnlyDictionary<string, object?>;

namespace MaintenanceMachine.Platform.SystemInfo;

/// <summary>
/// Reads this PC's figures from WMI and the registry. Each part is read on its own: a part that cannot be read
/// (a broken WMI class, a security class that needs administrator rights) is left empty and the rest still
/// comes back. Slow, since the activation query alone takes seconds: call it off the screen thread.
/// </summary>
public sealed class SystemInfoReader(IWindowsQueries windows) : ISystemInfoSource
{
    private const string Cimv2 = @"root\CIMV2";
    private const string Tpm = @"root\CIMV2\Security\MicrosoftTpm";
    private const string Encryption = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
    private const string DisplayAdapters = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    // Windows' own licence, as against Office's or another product's.
    private const string WindowsLicence = "55c92734-d682-4d71-983e-d6ec3f16059f";

    /// <inheritdoc />
    public SystemSnapshot Read()
    {
        // Each class is read through Part, so a class that fails gives a null row, and Text and
        // Number on a null row give null.
        var os = First("Win32_OperatingSystem");
        var system = First("Win32_ComputerSystem");
        var bios = First("Win32_BIOS");
        var board = First("Win32_BaseBoard");
        // Fallback when the version can't be read: "Windows", no version text, build 0 and no
        // revision.
        var version = Part(() => WindowsVersion.From(windows), new WindowsVersion("Windows", string.Empty, 0, null));
        // SystemDrive reads like "C:". The fallback trims "C:\" to the same form, so it can match
        // DeviceID below.
        var volumes = Part(() => Volumes(Text(os, "SystemDrive") ?? Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\')), []);
        // Null means the query failed ("can't tell"); an empty list means it worked and found no
        // chip.
        var tpm = Part(() => windows.Query(Tpm, "SELECT * FROM Win32_Tpm"), null);
        var chip = tpm?.FirstOrDefault();

        // The arguments follow SystemSnapshot's constructor order.
        return new SystemSnapshot(
            new WindowsInfo(version.Edition, version.Version, version.Build, version.Revision,
                Date(os, "InstallDate"), Date(os, "LastBootUpTime"), Part(Activated, null)),
            new PcInfo(Text(system, "Manufacturer") ?? string.Empty, Text(system, "Model") ?? string.Empty,
                Text(board, "Manufacturer") ?? string.Empty, Text(board, "Product") ?? string.Empty,
                Text(system, "Name") ?? Environment.MachineName,
                Serial(First("Win32_ComputerSystemProduct"), "IdentifyingNumber")),
            Part(Processor, new ProcessorInfo(SystemText.NotAvailable, 0, 0, null)),
            Number(system, "TotalPhysicalMemory"),
            Part(Memory, []),
            Part(Graphics, []),
            volumes,
            new BiosInfo(Text(bios, "SMBIOSBIOSVersion"), Date(bios, "ReleaseDate"), Serial(bios, "SerialNumber")),
            // Without administrator rights the TPM and BitLocker classes refuse: that is "can't tell", not "none".
            new SecurityInfo(tpm is null ? null : chip is not null, chip?.GetValueOrDefault("IsEnabled_InitialValue") as bool?,
                Text(chip, "SpecVersion"), Part(SecureBoot, null),
                Part(BitLocker, volumes.Select(v => new BitLockerVolume(v.Letter, null)).ToList())),
            Environment.UserName,
            Part(Slots, null));
    }

    private Row? First(string wmiClass) => Part(() => windows.Query(Cimv2, "SELECT * FROM " + wmiClass).FirstOrDefault(), null);

    private bool? Activated()
    {
        // Only licences with a product key installed are looked at, so editions that are merely
        // listed don't count.
        var licences = windows.Query(Cimv2, "SELECT LicenseStatus FROM SoftwareLicensingProduct " +
            $"WHERE ApplicationID = '{WindowsLicence}' AND PartialProductKey IS NOT NULL");
        // No such licence gives null, meaning "can't tell", not "not activated". A single licence
        // with status 1 is enough.
        return licences.Count == 0 ? null : licences.Any(l => Number(l, "LicenseStatus") == 1);
    }

    // A PC with several processor sockets has one instance for each.
    private ProcessorInfo Processor()
    {
        var chips = windows.Query(Cimv2, "SELECT * FROM Win32_Processor");
        // The name and clock speed come from the first socket, while cores and threads add up
        // across sockets: two 8-core chips give 16. With no instance at all, chips[0] throws and
        // Part falls back.
        return new ProcessorInfo(Text(chips[0], "Name") ?? SystemText.NotAvailable,
            (int)chips.Sum(c => Number(c, "NumberOfCores") ?? 0),
            (int)chips.Sum(c => Number(c, "NumberOfLogicalProcessors") ?? 0),
            Positive(chips[0], "MaxClockSpeed"));
    }

    private List<MemoryStick> Memory() => windows.Query(Cimv2, "SELECT * FROM Win32_PhysicalMemory")
        .Select(m => new MemoryStick(Number(m, "Capacity") ?? 0, Positive(m, "ConfiguredClockSpeed"), Text(m, "Manufacturer"),
            Text(m, "PartNumber"), Text(m, "DeviceLocator"), Positive(m, "SMBIOSMemoryType"), Positive(m, "FormFactor"), Text(m, "BankLabel")))
        .ToList();

    // Only the arrays that hold system memory (Use 3), not those of flash or a graphics card. Sizes are in KB.
    private MemorySlots? Slots()
    {
        var arrays = windows.Query(Cimv2, "SELECT * FROM Win32_PhysicalMemoryArray WHERE Use = 3");
        // MaxCapacityEx is used when present, otherwise MaxCapacity. Both are in KB, so 33554432
        // KB becomes 34359738368 bytes (32 GB).
        return arrays.Count == 0 ? null : new MemorySlots(
            (int)arrays.Sum(a => Number(a, "MemoryDevices") ?? 0),
            arrays.Sum(a => Number(a, "MaxCapacityEx") ?? Number(a, "MaxCapacity") ?? 0) * 1024);
    }

    /// <summary>
    /// The driver's figure, found by the driver description equal to the WMI name, is used first.
    /// AdapterRAM counts only when above 0. Two cards with the same name get the same figure.
    /// </summary>
    private List<GraphicsInfo> Graphics() => windows.Query(Cimv2, "SELECT * FROM Win32_VideoController")
        .Select(g => new GraphicsInfo(Text(g, "Name"), Text(g, "DriverVersion"), Date(g, "DriverDate"),
            AdapterMemory(Text(g, "Name")) ?? (Number(g, "AdapterRAM") is > 0 and var ram ? ram : null)))
        .ToList();

    // WMI's AdapterRAM is 32 bits and stops at 4 GB; the driver's own record of the card's memory does not.
    private long? AdapterMemory(string? name) => Part(() => windows.SubKeys(DisplayAdapters)
        .Select(k => DisplayAdapters + @"\" + k)
        .Where(k => windows.Value(k, "DriverDesc") as string == name)
        .Select(k => AsNumber(windows.Value(k, "HardwareInformation.qwMemorySize")))
        .FirstOrDefault(bytes => bytes > 0), null);

    /// <summary>
    /// DriveType 3 is local fixed disks, so removable, network and optical drives are left out.
    /// </summary>
    private List<VolumeInfo> Volumes(string? windowsDrive) => windows.Query(Cimv2, "SELECT * FROM Win32_LogicalDisk WHERE DriveType = 3")
        .Select(d => new VolumeInfo(Text(d, "DeviceID") ?? string.Empty, Text(d, "VolumeName"), Text(d, "FileSystem"),
            Number(d, "Size") ?? 0, Number(d, "FreeSpace") ?? 0,
            string.Equals(Text(d, "DeviceID"), windowsDrive, StringComparison.OrdinalIgnoreCase)))
        .ToList();

    private bool? SecureBoot() => AsNumber(windows.Value(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled")) switch
    {
        1 => true,
        0 => false,
        _ => null,
    };

    // ProtectionStatus 2 means the volume is locked and its state unknown.
    private List<BitLockerVolume> BitLocker() => windows.Query(Encryption, "SELECT * FROM Win32_EncryptableVolume")
        .Where(v => Text(v, "DriveLetter") is not null)
        .Select(v =>
        {
            // Backslashes are doubled because a WMI object path escapes them that way.
            var path = $"Win32_EncryptableVolume.DeviceID=\"{Text(v, "DeviceID")?.Replace(@"\", @"\\")}\"";
            // If the call fails, the conversion figures are null and the rest of the volume still
            // comes back.
            var conversion = Part(() => windows.Invoke(Encryption, path, "GetConversionStatus"), null);
            return new BitLockerVolume(Text(v, "DriveLetter")!, Number(v, "ProtectionStatus") switch { 0 => false, 1 => true, _ => null },
                (int?)Number(conversion, "ConversionStatus"), (int?)Number(conversion, "EncryptionPercentage"));
        })
        .ToList();

    /// <summary>
    /// Catches every exception on purpose: one broken part must not sink the whole snapshot.
    /// </summary>
    private static T Part<T>(Func<T> read, T empty)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return empty;
        }
    }

    /// <summary>
    /// Blank or whitespace-only text counts as no value.
    /// </summary>
    private static string? Text(Row? row, string name) =>
        row?.GetValueOrDefault(name)?.ToString()?.Trim() is { Length: > 0 } text ? text : null;

    // Firmware fills a serial it was never given with "To be filled by O.E.M." and the like: that is no serial.
    private static string? Serial(Row? row, string name) => Text(row, name) is { } serial && !PcInfo.IsPlaceholder(serial) ? serial : null;

    private static long? Number(Row? row, string name) => AsNumber(row?.GetValueOrDefault(name));

    // WMI reports 0 for a figure the firmware left out.
    private static int? Positive(Row? row, string name) => Number(row, name) is > 0 and var value ? (int)value : null;

    /// <summary>
    /// Numbers can arrive as text; those are parsed with the invariant culture, and text that
    /// doesn't parse gives null.
    /// </summary>
    private static long? AsNumber(object? value) => value switch
    {
        string text => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null,
        IConvertible number => number.ToInt64(CultureInfo.InvariantCulture),
        _ => null,
    };

    // WMI's CIM_DATETIME: yyyymmddHHMMSS.mmmmmm and the offset from UTC in minutes ("20240315083000.000000+060").
    private static DateTimeOffset? Date(Row? row, string name) =>
        Text(row, name) is { Length: 25 } text
        && DateTime.TryParseExact(text[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
        && int.TryParse(text[21..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var minutes)
            ? new DateTimeOffset(time, TimeSpan.FromMinutes(minutes))
            : null;
}
