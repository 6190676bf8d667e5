namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// The CPU — what it is, how many cores and threads those two words mean on it, and how many it's
/// actually running on.
/// </summary>
public sealed record ProcessorInfo(
    /// <summary>The marketing name, straight from the chip — "Intel(R) Core(TM) i7-1165G7 @ 2.80GHz", "AMD Ryzen 9 5900X".</summary>
    string Name,
    /// <summary>Physical cores.</summary>
    int Cores,
    /// <summary>
    /// Logical processors — cores times threads-per-core where that's switched on. On a hyper-threaded
    /// Intel part this is double the cores; on a typical Ryzen it's the same number.
    /// </summary>
    int Threads,
    /// <summary>The maximum clock speed the chip is rated for, in MHz. Optional: not every driver reports it.</summary>
    int? MaxMHz);
