namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// One row under an area: a drive, a printer, a network check, a repair step, a kind of junk.
/// </summary>
/// <param name="Name">What the row is about.</param>
/// <param name="Status">How that one thing is doing.</param>
/// <param name="Detail">What was found, in a sentence.</param>
/// <param name="Remedy">
/// A second line under the detail: low toner, files that keep coming back after repairs, what an observation
/// about the PC rests on. Null when there is nothing more to say.
/// </param>
/// <param name="PrinterName">
/// The name of the thing outside the program the row stands for (the printer's name), which the row's own
/// actions, Ignore and Remove, need. Null for rows that have no such actions.
/// </param>
/// <param name="NotAnswering">On a printer row: the printer isn't answering now.</param>
/// <param name="IsOld">On a printer row: it has been silent long enough, and for enough checks, to be an old one.</param>
/// <param name="ReportsPresentState">
/// Set by the areas on the rows that report the present state of a part of the PC (a drive, a network check, a
/// printer, the Windows restart and repair rows); left off on a deep check's repair steps, on observations about
/// the PC and on junk rows.
/// </param>
public sealed record AreaItem(
    string Name,
    AreaStatus Status,
    string Detail,
    string? Remedy = null,
    string? PrinterName = null,
    bool NotAnswering = false,
    bool IsOld = false,
    bool ReportsPresentState = false)
{
    /// <summary>
    /// A printer that isn't answering: the person may ignore it or remove it, since it may be one they no longer have.
    /// </summary>
    public bool CanRemovePrinter => PrinterName is not null && NotAnswering;
}
