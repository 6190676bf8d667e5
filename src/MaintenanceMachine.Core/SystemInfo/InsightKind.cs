namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// A thing worth pointing out about this computer.
/// </summary>
public enum InsightKind
{
    /// <summary>
    /// Memory is running below what it can.
    /// </summary>
    MemorySlowerThanRated,

    /// <summary>
    /// A drive is close to full.
    /// </summary>
    LowDiskSpace,

    /// <summary>
    /// The computer has been left running a long time without a restart.
    /// </summary>
    LongUptime,

    /// <summary>
    /// Windows has not been activated.
    /// </summary>
    NotActivated,

    /// <summary>
    /// The computer's firmware is old.
    /// </summary>
    OldBios,

    /// <summary>
    /// Secure Boot is switched off.
    /// </summary>
    SecureBootOff,

    /// <summary>
    /// The computer has no TPM chip.
    /// </summary>
    TpmMissing,

    /// <summary>
    /// Windows 10 is nearing its end of support.
    /// </summary>
    Windows10EndOfSupport,

    /// <summary>
    /// Memory is nearly full.
    /// </summary>
    LowMemory
}
