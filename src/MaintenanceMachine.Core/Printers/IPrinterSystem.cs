using MaintenanceMachine.Core.Network;

namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// How printers, their queues and the print spooler are read and changed.
/// </summary>
public interface IPrinterSystem
{
    /// <summary>
    /// Every printer on the computer.
    /// </summary>
    IReadOnlyList<PrinterInfo> Printers();

    /// <summary>
    /// The jobs waiting on one printer.
    /// </summary>
    IReadOnlyList<PrintJob> Jobs(string printerName);

    /// <summary>
    /// What the print spooler is doing.
    /// </summary>
    SpoolerState Spooler();

    /// <summary>
    /// How many spool files are waiting.
    /// </summary>
    int SpoolFileCount();

    /// <summary>
    /// Whether a network printer's host can be reached.
    /// </summary>
    Task<bool> ReachableAsync(string host, CancellationToken cancellationToken);

    /// <summary>
    /// Stops the print spooler.
    /// </summary>
    Task<bool> StopSpoolerAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Starts the print spooler.
    /// </summary>
    Task<bool> StartSpoolerAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the spool files, returning how many went.
    /// </summary>
    int DeleteSpoolFiles();

    /// <summary>
    /// Resumes a paused printer.
    /// </summary>
    Task<FixOutcome> ResumeAsync(string printerName, CancellationToken cancellationToken);

    /// <summary>
    /// Cancels the given jobs on a printer.
    /// </summary>
    Task<FixOutcome> CancelJobsAsync(string printerName, IReadOnlyList<uint> jobIds, CancellationToken cancellationToken);

    /// <summary>
    /// Prints a test page.
    /// </summary>
    Task<FixOutcome> PrintTestPageAsync(string printerName, CancellationToken cancellationToken);

    /// <summary>
    /// Makes a printer the default.
    /// </summary>
    Task<FixOutcome> SetDefaultAsync(string printerName, CancellationToken cancellationToken);

    /// <summary>
    /// Removes a printer.
    /// </summary>
    Task<FixOutcome> RemovePrinterAsync(string printerName, CancellationToken cancellationToken);
}
