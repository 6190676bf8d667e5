using MaintenanceMachine.Core.Network;

namespace MaintenanceMachine.Core.Printers;

public sealed record PrinterFixAttempt(PrinterFix Fix, FixOutcome Outcome);

public sealed record PrinterFixRun(
    IReadOnlyList<PrinterFixAttempt> Attempts,
    PrinterReport Final,
    PrinterFix? FixedBy,
    bool OfferDeepClean);

public static class PrinterFixPlanner
{
    /// <summary>
    /// An empty list means there is nothing to try. The guarded Offline arm must stay above the
    /// plain Offline arm, or hidden-address printers would get a spooler restart. The deep-clean
    /// fix is never planned here.
    /// </summary>
    public static IReadOnlyList<PrinterFix> Plan(PrinterReport report) => report.Verdict switch
    {
        PrinterVerdict.SpoolerStopped => [PrinterFix.StartSpooler],
        PrinterVerdict.Paused => report.StuckJobs.Count > 0
            ? [PrinterFix.Resume, PrinterFix.RemoveStuckJobs, PrinterFix.RestartSpooler]
            : [PrinterFix.Resume],
        PrinterVerdict.StuckJobs => [PrinterFix.RemoveStuckJobs, PrinterFix.RestartSpooler],
        // A printer that merely *looks* offline (hidden behind a WSD or shared
        // port, or still asleep after a restart) needs no spooler reset.
        PrinterVerdict.Offline when report.Printer is { } p && PrinterClassifier.AddressHidden(p) => [],
        PrinterVerdict.Offline or PrinterVerdict.Error => [PrinterFix.RestartSpooler],
        // The machine, the cable and the network can't be repaired by Windows.
        _ => []
    };

    public static string Title(PrinterFix fix) => fix switch
    {
        PrinterFix.StartSpooler => "Start the Print Spooler",
        PrinterFix.Resume => "Resume printing",
        PrinterFix.RemoveStuckJobs => "Remove stuck documents",
        PrinterFix.RestartSpooler => "Restart the Print Spooler",
        _ => "Deep clean the print queue"
    };
}
