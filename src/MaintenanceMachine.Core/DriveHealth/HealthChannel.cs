namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// Where a drive's health data was read from.
/// </summary>
public enum HealthChannel
{
    /// <summary>Nowhere.</summary>
    None,

    /// <summary>The NVMe health log.</summary>
    NvmeLog,

    /// <summary>ATA SMART.</summary>
    AtaSmart,

    /// <summary>An NVMe drive behind an RST controller.</summary>
    RstTranslatedNvme
}
