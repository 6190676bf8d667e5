namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// A change the printer check recommends.
/// </summary>
public enum PrinterFix
{
    /// <summary>Start the print spooler.</summary>
    StartSpooler,

    /// <summary>Resume the printer.</summary>
    Resume,

    /// <summary>Remove the jobs that are stuck.</summary>
    RemoveStuckJobs,

    /// <summary>Restart the print spooler.</summary>
    RestartSpooler,

    /// <summary>Clear the whole queue and the spool files behind it.</summary>
    DeepClean
}
