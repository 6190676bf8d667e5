using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using MaintenanceMachine.Core.DriveHealth;
using Microsoft.Win32.SafeHandles;

namespace MaintenanceMachine.Platform.DriveHealth;

/// <summary>
/// Lists the PC's disks and reads their health data the way the storage drivers hand it out: the
/// NVMe health log from the NVMe driver, ATA SMART attributes and thresholds from the disk driver
/// (which Intel RST also answers for an NVMe drive it manages, translated into SMART attributes),
/// and, through CSMI, the SMART data of the disks inside an Intel RST RAID volume.
/// </summary>
/// <remarks>
/// Listing needs no administrator rights; reading does, and without them a read throws
/// <see cref="UnauthorizedAccessException"/>, which the scanner shows as the drive's reason. A drive
/// that answers none of the ways comes back with no data and no reason: the scanner explains it by
/// the kind of drive it is.
/// </remarks>
public sealed class SmartReader : IDriveHealthSource
{
    private const uint StorageQueryProperty = 0x002D_1400;
    private const uint StorageGetDeviceNumber = 0x002D_1080;
    private const uint DiskGetDriveGeometryEx = 0x0007_00A0;
    private const uint ScsiGetAddress = 0x0004_1018;
    private const uint SmartReceiveDriveData = 0x0007_C088;

    private const int DeviceProperty = 0, SeekPenaltyProperty = 7, DeviceProtocolSpecificProperty = 50;
    private const int FileDeviceDisk = 7;
    private const byte SmartReadData = 0xD0, SmartReadThresholds = 0xD1;
    private const int SectorSize = 512;
    private const long Mebibyte = 1_048_576;

    /// <summary>Where each RAID member of the last listings answers, kept only as long as its record lives.</summary>
    private readonly ConditionalWeakTable<PhysicalDrive, MemberAddress> _members = new();

    private sealed record MemberAddress(int Port, CsmiPhy Phy);

    /// <inheritdoc />
    public IReadOnlyList<PhysicalDrive> ListDrives()
    {
        var names = DeviceIo.DosDeviceNames();
        var letters = DriveLetters(names);
        var drives = new List<(PhysicalDrive Drive, int? Port)>();

        foreach (var number in names
                     .Where(n => n.StartsWith("PhysicalDrive", StringComparison.OrdinalIgnoreCase))
                     .Select(n => int.TryParse(n.AsSpan(13), out var value) ? value : -1)
                     .Where(n => n >= 0)
                     .Order())
        {
            // QueryOnly keeps listing possible without administrator rights. Open throws on
            // failure, and that is not caught here.
            using var disk = DeviceIo.Open($@"\\.\PhysicalDrive{number}", DeviceIo.QueryOnly);
            if (Describe(disk, number, letters.GetValueOrDefault(number) ?? []) is { } drive)
                drives.Add((drive, drive.Bus == DriveBus.Raid ? ScsiPort(disk) : null));
        }

        // An Intel RST RAID volume stands in the list as the disks it is made of, when CSMI names them.
        foreach (var port in drives.Select(d => d.Port).OfType<int>().Distinct().ToList())
        {
            // The ports are copied with ToList first. ExpandRaidVolumes rewrites drives, and a
            // live query over it would throw when the list changes.
            ExpandRaidVolumes(port, drives);
        }

        return drives.Select(d => d.Drive).ToList();
    }

    /// <inheritdoc />
    public RawHealthData Read(PhysicalDrive drive)
    {
        // A member not in the table gets no data rather than a read of the volume's disk number,
        // which it shares.
        if (drive.RaidMember is not null)
            return _members.TryGetValue(drive, out var member) ? ReadMember(member) : new RawHealthData(HealthChannel.None);

        // The controller did not name the disks inside this volume: there is nothing of its own to read.
        if (drive.IsRaidVolume)
            return new RawHealthData(HealthChannel.None);

        // ReadWrite needs administrator rights. Without them Open throws
        // UnauthorizedAccessException.
        using var disk = DeviceIo.Open($@"\\.\PhysicalDrive{drive.Number}", DeviceIo.ReadWrite);

        // The NVMe log comes first. When the driver does not pass it on, SMART is tried, which
        // Intel RST translates for its NVMe drives.
        if (drive.IsNvme && NvmeHealthLog(disk) is { } log)
            return new RawHealthData(HealthChannel.NvmeLog, NvmeLog: log);

        // Data and thresholds are both required. One alone gives no data.
        return Smart(disk, drive.Number, SmartReadData) is { } data && Smart(disk, drive.Number, SmartReadThresholds) is { } thresholds
            ? new RawHealthData(drive.IsNvme ? HealthChannel.RstTranslatedNvme : HealthChannel.AtaSmart, SmartData: data, SmartThresholds: thresholds)
            : new RawHealthData(HealthChannel.None);
    }

    /// <summary>
    /// The drive the storage driver describes, or null for an empty card reader or removable slot.
    /// </summary>
    private static PhysicalDrive? Describe(SafeFileHandle disk, int number, IReadOnlyList<string> letters)
    {
        // STORAGE_DEVICE_DESCRIPTOR: RemovableMedia at 10, the text offsets at 12-24, BusType at 28.
        var descriptor = new byte[1024];
        // Property 0 with query type 0 (standard). The 12 input bytes are PropertyId, QueryType
        // and 4 bytes of additional parameters.
        BinaryPrimitives.WriteInt32LittleEndian(descriptor, DeviceProperty);
        if (!DeviceIo.Control(disk, StorageQueryProperty, descriptor, 12))
            throw new IOException($"Disk {number} did not describe itself.");

        var vendor = Text(descriptor, 12);
        var product = Text(descriptor, 16);
        var bus = Bus(BinaryPrimitives.ReadInt32LittleEndian(descriptor.AsSpan(28)));
        var removable = descriptor[10] != 0;

        // DISK_GEOMETRY_EX: the size follows the 24-byte geometry. No answer means no medium.
        var geometry = new byte[256];
        // No input. An answer that does not fit the 256 bytes fails, and then the size is 0.
        var size = DeviceIo.Control(disk, DiskGetDriveGeometryEx, geometry, 0)
            ? BinaryPrimitives.ReadInt64LittleEndian(geometry.AsSpan(24))
            : 0;
        // A removable slot with no medium is left out. A fixed disk with no size stays, marked as
        // not responding.
        if (size <= 0 && removable)
            return null;

        // The NVMe-to-SCSI translation names every NVMe drive's vendor "NVMe", also behind Intel RST.
        var isNvme = bus == DriveBus.Nvme || vendor == "NVMe";

        return new PhysicalDrive(
            number,
            Model: vendor is "" or "ATA" or "NVMe" ? product : $"{vendor} {product}",
            Firmware: Text(descriptor, 20),
            SerialNumber: Text(descriptor, 24),
            bus,
            Media: SeekPenalty(disk) switch { true => DriveMedia.Hdd, false => DriveMedia.Ssd, null => DriveMedia.Unknown },
            SizeBytes: size,
            IsNvme: isNvme,
            IsRaidVolume: false,
            DriveLetters: letters,
            IsRemovable: removable,
            IsNotResponding: size <= 0);
    }

    /// <summary>STORAGE_BUS_TYPE in the Core's words.</summary>
    private static DriveBus Bus(int busType) => busType switch
    {
        0 => DriveBus.Unknown,
        17 => DriveBus.Nvme,
        2 or 3 or 11 => DriveBus.Sata,      // ATAPI, ATA, SATA
        7 => DriveBus.Usb,
        8 => DriveBus.Raid,
        10 => DriveBus.Sas,
        12 or 13 => DriveBus.SdCard,        // SD, MMC
        14 or 15 => DriveBus.Virtual,       // virtual, file-backed virtual (VHD)
        16 => DriveBus.StorageSpaces,
        9 => DriveBus.Network,              // iSCSI
        _ => DriveBus.Other,
    };

    /// <summary>Whether the disk spins (incurs a seek penalty); null when the driver does not say.</summary>
    private static bool? SeekPenalty(SafeFileHandle disk)
    {
        var query = new byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(query, SeekPenaltyProperty);
        // DEVICE_SEEK_PENALTY_DESCRIPTOR: Version and Size, then IncursSeekPenalty at 8.
        return DeviceIo.Control(disk, StorageQueryProperty, query, 12) ? query[8] != 0 : null;
    }

    /// <summary>The drive letters on each disk number, "C:" style.</summary>
    private static Dictionary<int, List<string>> DriveLetters(IReadOnlyList<string> names)
    {
        var letters = new Dictionary<int, List<string>>();
        // Only "X:" names. Sorting them puts each disk's letters in alphabetical order.
        foreach (var name in names.Where(n => n.Length == 2 && n[1] == ':' && char.IsAsciiLetter(n[0])).Order())
        {
            // A volume spanning disks, or a letter that is not a disk (network, CD), gives no single number.
            SafeFileHandle volume;
            try { volume = DeviceIo.Open($@"\\.\{name}", DeviceIo.QueryOnly); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            using (volume)
            {
                var number = new byte[12];
                // STORAGE_DEVICE_NUMBER: DeviceType, DeviceNumber, PartitionNumber, 12 bytes. A
                // type other than disk is skipped.
                if (DeviceIo.Control(volume, StorageGetDeviceNumber, number, 0)
                    && BinaryPrimitives.ReadInt32LittleEndian(number) == FileDeviceDisk)
                {
                    var disk = BinaryPrimitives.ReadInt32LittleEndian(number.AsSpan(4));
                    (letters.TryGetValue(disk, out var list) ? list : letters[disk] = []).Add(name.ToUpperInvariant());
                }
            }
        }

        return letters;
    }

    /// <summary>The SCSI port (\\.\ScsiN:) the disk hangs off, from SCSI_ADDRESS.</summary>
    private static int? ScsiPort(SafeFileHandle disk)
    {
        var address = new byte[8];
        // SCSI_ADDRESS: Length, then PortNumber at 4. That port is the N in \\.\ScsiN:.
        return DeviceIo.Control(disk, ScsiGetAddress, address, 0) ? address[4] : null;
    }

    /// <summary>
    /// Swaps each RAID volume on <paramref name="port"/> for its member disks. A volume is the disk on
    /// the port whose size is the RAID set's capacity; a member is matched to its phy by SAS address.
    /// A volume whose members cannot be placed stays, marked as a RAID volume.
    /// </summary>
    private void ExpandRaidVolumes(int port, List<(PhysicalDrive Drive, int? Port)> drives)
    {
        SafeFileHandle controller;
        // Without administrator rights the controller does not open. The volume then stays a
        // plain, unmarked disk.
        try { controller = DeviceIo.Open($@"\\.\Scsi{port}:", DeviceIo.ReadWrite); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        using (controller)
        {
            var phys = Csmi.Phys(controller);
            foreach (var set in Csmi.RaidSets(controller))
            {
                // Compared in whole MiB. A disk of 1,000,204,886,016 bytes is 953,869 MiB after
                // integer division.
                long Distance((PhysicalDrive Drive, int? Port) d) => Math.Abs(d.Drive.SizeBytes / Mebibyte - set.CapacityMiB);
                // Disks already marked as a volume, and members (whose port is null), cannot be
                // claimed by a second set.
                var candidates = drives.Where(d => d.Port == port && !d.Drive.IsRaidVolume).ToList();
                if (candidates.Count == 0)
                    continue;

                var closest = candidates.MinBy(Distance);
                // The tolerance is 1% of the capacity, never below 1 MiB. A 200,000 MiB set
                // accepts a disk within 2,000 MiB.
                if (Distance(closest) > Math.Max(1, set.CapacityMiB / 100))
                    continue;

                // The members take the volume's place, so the list keeps its order.
                var at = drives.IndexOf(closest);
                // The marked copy is what the members' RaidMember refers to.
                var volume = closest.Drive with { IsRaidVolume = true };
                var members = set.Members
                    .Select(m => (Member: m, Phy: phys.FirstOrDefault(p => p.SasAddress.AsSpan().SequenceEqual(m.SasAddress))))
                    .Where(m => m.Phy is not null)
                    .Select(m => Member(controller, port, m.Member, m.Phy!, volume))
                    .ToList();

                drives.RemoveAt(at);
                // When no member is placed, the marked volume returns with a null port. Read then
                // gives it no data, and no later set can claim it.
                drives.InsertRange(at, members.Count > 0 ? members.Select(m => (m, (int?)null)) : [(volume, null)]);
            }
        }
    }

    /// <summary>A RAID member disk, described from its ATA IDENTIFY data where the disk answers.</summary>
    private PhysicalDrive Member(SafeFileHandle controller, int port, CsmiRaidMember member, CsmiPhy phy, PhysicalDrive volume)
    {
        var identify = Csmi.AtaRead(controller, phy, Csmi.AtaIdentify);
        // Word 217 is the nominal rotation rate: 1 means non-rotating, 0401h–FFFEh is the rpm, and
        // anything else is unreported.
        var rotation = identify is null ? 0 : BinaryPrimitives.ReadUInt16LittleEndian(identify.AsSpan(434)); // word 217

        var drive = new PhysicalDrive(
            volume.Number,
            member.Model,
            Firmware: identify is null ? "" : AtaString(identify.AsSpan(46, 8)),       // words 23-26
            SerialNumber: identify is null ? "" : AtaString(identify.AsSpan(20, 20)),  // words 10-19
            DriveBus.Sata,
            Media: rotation switch { 1 => DriveMedia.Ssd, >= 0x401 and < 0xFFFF => DriveMedia.Hdd, _ => DriveMedia.Unknown },
            SizeBytes: identify is null ? 0 : BinaryPrimitives.ReadInt64LittleEndian(identify.AsSpan(200)) * SectorSize, // words 100-103
            IsNvme: false,
            IsRaidVolume: false,
            DriveLetters: [],
            RaidMember: new RaidMembership(volume.Number, volume.DriveLetters));

        // Keyed on this instance, so only this reader, holding this record, finds the phy again.
        _members.AddOrUpdate(drive, new MemberAddress(port, phy));
        return drive;
    }

    private static RawHealthData ReadMember(MemberAddress member)
    {
        // The controller is opened for each read with ReadWrite, so reading a member needs
        // administrator rights too.
        using var controller = DeviceIo.Open($@"\\.\Scsi{member.Port}:", DeviceIo.ReadWrite);
        return Csmi.AtaRead(controller, member.Phy, Csmi.AtaSmart, SmartReadData) is { } data
            && Csmi.AtaRead(controller, member.Phy, Csmi.AtaSmart, SmartReadThresholds) is { } thresholds
            ? new RawHealthData(HealthChannel.AtaSmart, SmartData: data, SmartThresholds: thresholds)
            : new RawHealthData(HealthChannel.None);
    }

    /// <summary>
    /// The NVMe SMART / health information log (page 02h, 512 bytes) through the protocol-specific
    /// storage query; null when the driver does not pass it on.
    /// </summary>
    private static byte[]? NvmeHealthLog(SafeFileHandle disk)
    {
        // STORAGE_PROPERTY_QUERY whose additional parameters are a STORAGE_PROTOCOL_SPECIFIC_DATA (40 bytes).
        const int Specific = 8, SpecificSize = 40;
        // 8 bytes of PropertyId and QueryType, the 40-byte block, then the 512-byte log: 560
        // bytes.
        var buffer = new byte[Specific + SpecificSize + SectorSize];
        var query = buffer.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(query, DeviceProtocolSpecificProperty);
        BinaryPrimitives.WriteInt32LittleEndian(query[(Specific + 0)..], 3);             // ProtocolTypeNvme
        BinaryPrimitives.WriteInt32LittleEndian(query[(Specific + 4)..], 2);             // NVMeDataTypeLogPage
        BinaryPrimitives.WriteInt32LittleEndian(query[(Specific + 8)..], 2);             // SMART / health information
        BinaryPrimitives.WriteInt32LittleEndian(query[(Specific + 16)..], SpecificSize); // ProtocolDataOffset
        BinaryPrimitives.WriteInt32LittleEndian(query[(Specific + 20)..], SectorSize);   // ProtocolDataLength

        // The whole buffer is sent as input, so the driver sees the full protocol block.
        if (!DeviceIo.Control(disk, StorageQueryProperty, buffer, buffer.Length))
            return null;

        // STORAGE_PROTOCOL_DATA_DESCRIPTOR: the same protocol data block, at the same place, says where the log is.
        var offset = BinaryPrimitives.ReadInt32LittleEndian(query[(Specific + 16)..]);
        var length = BinaryPrimitives.ReadInt32LittleEndian(query[(Specific + 20)..]);
        // The offset counts from the block. For the log to fit, 8 + offset + 512 must stay within
        // 560, which allows only an offset of 40.
        return offset >= SpecificSize && length >= SectorSize && Specific + offset + SectorSize <= buffer.Length
            ? buffer.AsSpan(Specific + offset, SectorSize).ToArray()
            : null;
    }

    /// <summary>One SMART sector (attributes or thresholds) through SMART_RCV_DRIVE_DATA, or null.</summary>
    private static byte[]? Smart(SafeFileHandle disk, int number, byte feature)
    {
        // SENDCMDINPARAMS (packed): buffer size, IDEREGS, drive number; the answer is a
        // SENDCMDOUTPARAMS whose sector follows a 16-byte head.
        const int InputSize = 32, OutputHead = 16;
        // 16 + 512 = 528 bytes. The 32 input bytes are overwritten by the SENDCMDOUTPARAMS answer.
        var buffer = new byte[OutputHead + SectorSize];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, SectorSize);
        buffer[4] = feature;
        buffer[5] = 1;                                      // sector count
        buffer[6] = 1;                                      // sector number
        buffer[7] = 0x4F;                                   // cylinder low: the SMART signature
        buffer[8] = 0xC2;                                   // cylinder high
        // Bit 4 selects the second drive from the number's low bit: disk 3 gives B0h, disk 2 gives
        // A0h.
        buffer[9] = (byte)(0xA0 | ((number & 1) << 4));     // drive/head
        buffer[10] = Csmi.AtaSmart;
        buffer[12] = (byte)number;

        return DeviceIo.Control(disk, SmartReceiveDriveData, buffer, InputSize) && buffer[4] == 0 // DRIVERSTATUS.bDriverError
            ? buffer[OutputHead..]
            : null;
    }

    /// <summary>A null-terminated ASCII string at the offset stored at <paramref name="at"/>; empty when there is none.</summary>
    private static string Text(byte[] descriptor, int at)
    {
        var offset = BinaryPrimitives.ReadInt32LittleEndian(descriptor.AsSpan(at));
        // An offset of zero means the field is absent. One outside the buffer is treated the same
        // way.
        if (offset <= 0 || offset >= descriptor.Length)
            return "";
        var text = descriptor.AsSpan(offset);
        var end = text.IndexOf((byte)0);
        return Csmi.Ascii(end < 0 ? text : text[..end]);
    }

    /// <summary>An ATA IDENTIFY string: each 16-bit word holds two characters, high byte first.</summary>
    private static string AtaString(ReadOnlySpan<byte> words)
    {
        var swapped = new byte[words.Length];
        // Swaps each byte pair. With an odd length, the last byte stays zero.
        for (var i = 0; i + 1 < words.Length; i += 2)
            (swapped[i], swapped[i + 1]) = (words[i + 1], words[i]);
        return Csmi.Ascii(swapped);
    }
}
