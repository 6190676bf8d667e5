namespace MaintenanceMachine.Platform.DriveHealth;

/// <summary>
/// One disk as CSMI reports it.
/// </summary>
/// <param name="PhyIdentifier">The phy the disk is attached to.</param>
/// <param name="PortIdentifier">The port the disk is attached to.</param>
/// <param name="SasAddress">The drive's SAS address bytes.</param>
public sealed record CsmiPhy(byte PhyIdentifier, byte PortIdentifier, byte[] SasAddress);

/// <summary>
/// One RAID array as CSMI reports it.
/// </summary>
/// <param name="Index">The array's index.</param>
/// <param name="CapacityMiB">The array's storage capacity, in mebibytes.</param>
/// <param name="Members">The disks in the array.</param>
public sealed record CsmiRaidSet(int Index, long CapacityMiB, IReadOnlyList<CsmiRaidMember> Members);

/// <summary>
/// One member of a RAID array as CSMI reports it.
/// </summary>
/// <param name="Model">The drive's model number.</param>
/// <param name="SasAddress">The drive's SAS address bytes.</param>
public sealed record CsmiRaidMember(string Model, byte[] SasAddress);
