namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// What the printer check concluded.
/// </summary>
public enum PrinterVerdict
{
    /// <summary>Ready to print.</summary>
    Ready,

    /// <summary>The print spooler is stopped.</summary>
    SpoolerStopped,

    /// <summary>The printer is paused.</summary>
    Paused,

    /// <summary>The printer cannot be reached.</summary>
    Unreachable,

    /// <summary>The printer is offline.</summary>
    Offline,

    /// <summary>Jobs are stuck in the queue.</summary>
    StuckJobs,

    /// <summary>The printer itself has a problem.</summary>
    HardwareProblem,

    /// <summary>An error.</summary>
    Error,

    /// <summary>The printer was not found.</summary>
    NotFound
}
