namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// The critical warning bits an NVMe drive reports.
/// </summary>
[Flags]
public enum NvmeCriticalWarning
{
    /// <summary>No warning.</summary>
    None = 0,

    /// <summary>Spare capacity is below the threshold.</summary>
    SpareBelowThreshold = 1,

    /// <summary>The temperature is out of range.</summary>
    Temperature = 2,

    /// <summary>Reliability has degraded.</summary>
    ReliabilityDegraded = 4,

    /// <summary>The drive is read-only.</summary>
    ReadOnly = 8,

    /// <summary>The backup device has failed.</summary>
    BackupDeviceFailed = 16,

    /// <summary>Persistent memory is read-only.</summary>
    PersistentMemoryReadOnly = 32
}
