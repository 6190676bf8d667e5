using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MaintenanceMachine.Platform.DriveHealth;

/// <summary>
/// CSMI, the Common Storage Management Interface that Intel Rapid Storage Technology answers on its
/// controller (\\.\ScsiN:): the RAID sets and their member disks, the phys the disks are attached
/// to, and ATA commands sent to one disk through its phy (STP pass-through).
/// </summary>
/// <remarks>
/// Each command is an SRB_IO_CONTROL header (28 bytes) followed by the CSMI structure, sent with
/// IOCTL_SCSI_MINIPORT. A controller that does not speak CSMI refuses, and comes back as nothing.
/// </remarks>
internal static class Csmi
{
    private const uint IoctlScsiMiniport = 0x0004_D008;
    private const int Header = 28;
    private const int TimeoutSeconds = 60;

    private const string RaidSignature = "CSMIARY", SasSignature = "CSMISAS";
    private const uint GetRaidInfo = 10, GetRaidConfig = 11, GetPhyInfo = 20, StpPassthrough = 25;

    // CSMI_SAS_RAID_INFO; CSMI_SAS_RAID_CONFIG up to its drives; one CSMI_SAS_RAID_DRIVES.
    private const int RaidInfoSize = 100, RaidConfigSize = 36, RaidDriveSize = 136;

    // CSMI_SAS_PHY_INFO: a count, then 32 CSMI_SAS_PHY_ENTITY of 64 bytes (its identify record of 28 bytes,
    // the port and link bytes, then the attached device's identify record at 36).
    private const int MaxPhys = 32, PhyEntitySize = 64;

    // CSMI_SAS_STP_PASSTHRU_BUFFER: parameters (44 bytes), status (92), then the data.
    private const int StpParameters = Header, StpStatus = Header + 44, StpData = Header + 44 + 92;
    private const uint StpReadPio = 0x11;
    private const int SectorSize = 512;

    /// <summary>The disks attached to the controller's phys.</summary>
    public static IReadOnlyList<CsmiPhy> Phys(SafeFileHandle controller)
    {
        // 28 header bytes, the 4-byte count, then 32 entities of 64: 28 + 4 + 2048 = 2080 bytes.
        // The answer overwrites the same buffer.
        var buffer = new byte[Header + 4 + MaxPhys * PhyEntitySize];
        if (!Send(controller, SasSignature, GetPhyInfo, buffer))
            return [];

        var phys = new List<CsmiPhy>();
        // The count is one byte. It is capped at 32 so that a larger count cannot index past the
        // entity array.
        for (var i = 0; i < Math.Min((int)buffer[Header], MaxPhys); i++)
        {
            // Each entity starts at 32 + i * 64. Phy 2, for example, starts at byte 160.
            var entity = buffer.AsSpan(Header + 4 + i * PhyEntitySize, PhyEntitySize);
            if (entity[36] != 0) // Attached.bDeviceType: 0 is nothing attached
                phys.Add(new CsmiPhy(PhyIdentifier: entity[20], PortIdentifier: entity[28], SasAddress: entity.Slice(48, 8).ToArray()));
        }

        return phys;
    }

    /// <summary>The RAID sets on the controller, each with its capacity and member disks.</summary>
    public static IReadOnlyList<CsmiRaidSet> RaidSets(SafeFileHandle controller)
    {
        var info = new byte[Header + RaidInfoSize];
        if (!Send(controller, RaidSignature, GetRaidInfo, info))
            return [];

        // Bounded, so a garbled answer cannot ask for a huge buffer.
        var setCount = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(Header)), 0, 32);
        var drivesPerSet = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(Header + 4)), 0, 64);

        var sets = new List<CsmiRaidSet>();
        for (var index = 0; index < setCount; index++)
        {
            // Sized from the clamped count. At the cap of 64 drives this is 28 + 36 + 64 * 136 =
            // 8768 bytes.
            var config = new byte[Header + RaidConfigSize + drivesPerSet * RaidDriveSize];
            // The set index goes into the request, and the answer for that set is written over it.
            BinaryPrimitives.WriteInt32LittleEndian(config.AsSpan(Header), index);
            if (!Send(controller, RaidSignature, GetRaidConfig, config))
                continue;

            var members = new List<CsmiRaidMember>();
            for (var i = 0; i < drivesPerSet; i++)
            {
                var drive = config.AsSpan(Header + RaidConfigSize + i * RaidDriveSize, RaidDriveSize);
                // A zero first byte of the 40-byte model field marks an unused drive slot.
                if (drive[0] != 0)
                    members.Add(new CsmiRaidMember(Ascii(drive[..40]), drive.Slice(88, 8).ToArray()));
            }

            // The capacity sits just after the index, in the same answer.
            sets.Add(new CsmiRaidSet(index, BinaryPrimitives.ReadUInt32LittleEndian(config.AsSpan(Header + 4)), members));
        }

        return sets;
    }

    /// <summary>
    /// One 512-byte sector read from the disk on <paramref name="phy"/> by an ATA PIO command, or
    /// null when the controller or the disk refuses it.
    /// </summary>
    public static byte[]? AtaRead(SafeFileHandle controller, CsmiPhy phy, byte command, byte features = 0)
    {
        // Parameters, status and one sector: 28 + 44 + 92 + 512 = 676 bytes.
        var buffer = new byte[StpData + SectorSize];
        var parameters = buffer.AsSpan(StpParameters);
        parameters[0] = phy.PhyIdentifier;
        parameters[1] = phy.PortIdentifier;
        // At most 8 bytes are copied. A shorter address leaves the rest zero.
        phy.SasAddress.AsSpan(0, Math.Min(8, phy.SasAddress.Length)).CopyTo(parameters[4..]);

        // A host-to-device register FIS; the SMART commands carry their 4Fh/C2h signature in LBA mid/high.
        var fis = parameters.Slice(16, 20);
        // FIS type 27h is host to device. Bit 80h in the next byte marks it as a command, not a
        // control update.
        fis[0] = 0x27;
        fis[1] = 0x80;
        fis[2] = command;
        fis[3] = features;
        if (command == AtaSmart)
            (fis[4], fis[5], fis[6]) = ((byte)1, (byte)0x4F, (byte)0xC2);
        // A sector count of one, matching the single 512-byte transfer asked for below.
        fis[12] = 1;

        BinaryPrimitives.WriteUInt32LittleEndian(parameters[36..], StpReadPio);
        BinaryPrimitives.WriteInt32LittleEndian(parameters[40..], SectorSize);

        // Both the IOCTL and the STP open status must succeed. Otherwise the data area holds no
        // sector.
        return Send(controller, SasSignature, StpPassthrough, buffer) && buffer[StpStatus] == 0 // CSMI_SAS_OPEN_ACCEPT
            ? buffer[StpData..]
            : null;
    }

    /// <summary>ATA SMART; its features pick READ DATA (D0h) or READ THRESHOLDS (D1h).</summary>
    public const byte AtaSmart = 0xB0;

    /// <summary>ATA IDENTIFY DEVICE.</summary>
    public const byte AtaIdentify = 0xEC;

    /// <summary>Trimmed ASCII text of a fixed-length field.</summary>
    public static string Ascii(ReadOnlySpan<byte> field) => Encoding.ASCII.GetString(field).TrimEnd('\0').Trim();

    /// <summary>
    /// Fills the SRB_IO_CONTROL header in place. The caller's buffer is both the request and the
    /// answer.
    /// </summary>
    private static bool Send(SafeFileHandle controller, string signature, uint code, byte[] buffer)
    {
        var header = buffer.AsSpan(0, Header);
        BinaryPrimitives.WriteInt32LittleEndian(header, Header);
        Encoding.ASCII.GetBytes(signature.PadRight(8, '\0'), header.Slice(4, 8));
        BinaryPrimitives.WriteInt32LittleEndian(header[12..], TimeoutSeconds);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], code);
        // Length counts only what follows the 28-byte header.
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], buffer.Length - Header);

        // The driver can accept the IOCTL and still refuse the command. That shows only in the
        // ReturnCode at offset 20.
        return DeviceIo.Control(controller, IoctlScsiMiniport, buffer, buffer.Length)
            && BinaryPrimitives.ReadUInt32LittleEndian(header[20..]) == 0; // CSMI_SAS_STATUS_SUCCESS
    }
}
