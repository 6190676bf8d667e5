namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>One installed RAM module reported by the SMBIOS Type 17 records.</summary>
/// <param name="Bytes">Capacity in bytes.</param>
/// <param name="RunningMHz">The configured (running) speed in MT/s. Null when not reported.</param>
/// <param name="Maker">Manufacturer string (e.g. "Kingston", "Samsung").</param>
/// <param name="PartNumber">Module part number (may carry the rated speed, e.g. "KVR26S19D8/16").</param>
/// <param name="Slot">Slot/device locator (e.g. "DIMM1").</param>
/// <param name="SmbiosType">SMBIOS physical memory type, e.g. 24 for DDR3, 26 for DDR4. Null when not reported.</param>
/// <param name="FormFactor">SMBIOS memory form factor, e.g. 8 for DIMM. Null when not reported.</param>
/// <param name="Bank">Memory bank label, when reported.</param>
public sealed record MemoryStick(
    long Bytes,
    int? RunningMHz,
    string? Maker,
    string? PartNumber,
    string? Slot,
    int? SmbiosType = null,
    int? FormFactor = null,
    string? Bank = null)
{
    /// <summary>Spec (rated) speed in MT/s, decoded from the part number.</summary>
    public int? RatedMHz => MemorySpeed.FromPartNumber(PartNumber);
}
