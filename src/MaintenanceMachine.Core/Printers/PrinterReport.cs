using MaintenanceMachine.Core.Network;

namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// Everything PrintCheck has to say about one printer, in a shape the wizard and the log
/// can both render without repeating the reasoning.
/// </summary>
/// <param name="Printer">The printer, as Windows reports it. Null when there's genuinely none.</param>
/// <param name="Verdict">The single conclusion the page leads with.</param>
/// <param name="Headline">The verdict in plain English, decided here so every screen agrees.</param>
/// <param name="Explanation">A plain-English "why", with no jargon in it.</param>
/// <param name="Checks">Every layer examined, in the order they were examined.</param>
/// <param name="StuckJobs">Jobs blocking the queue. These are what the repair clears.</param>
/// <param name="OtherJobs">Healthy jobs still waiting, shown purely so the user sees their document isn't lost.</param>
public sealed record PrinterReport(
    PrinterInfo? Printer,
    PrinterVerdict Verdict,
    string Headline,
    string Explanation,
    IReadOnlyList<PrinterCheckResult> Checks,
    IReadOnlyList<PrintJob> StuckJobs,
    IReadOnlyList<PrintJob> OtherJobs,
    IReadOnlyList<UserAdvice> Advice)
{
    /// <summary>
    /// True when the printer itself is happy, as opposed to when there's no printer at all.
    ///
    /// This is what tells "Ready" apart from "Offline that we couldn't explain" when both
    /// are the last word on the printers layer.
    /// </summary>
    public bool IsReady => Verdict == PrinterVerdict.Ready;

    /// <summary>
    /// The name the check was asked about. Windows can't list printers while the spooler is stopped, so
    /// <see cref="Printer"/> can be null just when starting the spooler would help; a fix still knows which
    /// printer to look at again.
    /// </summary>
    public string? AskedName { get; init; }
}
