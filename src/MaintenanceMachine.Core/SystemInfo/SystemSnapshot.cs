using System.Linq;

namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// A read-only view of the PC, gathered once at startup. Everything in here is what the
/// machine *is* at the moment it was read, which is what we print in the report.
///
/// Facts that are unknown are null, never a magic default.
/// </summary>
public sealed record SystemSnapshot(
    WindowsInfo    Windows,
    PcInfo         Pc,
    ProcessorInfo  Processor,
    long?          UsableMemoryBytes,   // OS-usable RAM. NOT installed size.
    IReadOnlyList<MemoryStick> Memory,
    IReadOnlyList<GraphicsInfo>   Graphics,
    IReadOnlyList<VolumeInfo>     Volumes,
    BiosInfo                      Bios,
    SecurityInfo                  Security,
    string         UserName,
    MemorySlots?   MemorySlots = null)      // null when unreadable.
{
    /// <summary>
    /// Summed DIMM capacity. Null unless every stick reported: one missing DIMM would turn
    /// this into a confident understatement.
    /// </summary>
    public long? InstalledMemoryBytes =>
        Memory.Count > 0 && Memory.All(m => m.Bytes > 0)
            ? Memory.Sum(m => m.Bytes)
            : null;
}
