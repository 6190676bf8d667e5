namespace MaintenanceMachine.Core.Printers;

using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Progress;

/// <summary>
/// Carries out a fix plan, one fix at a time, reporting what each did and where things stand, and checking the printer after
/// each. It stops at the first fix that brings it right.
/// </summary>
/// <remarks>
/// Each fix is applied and then followed by a fresh look at the printer through the same <see cref="PrinterDiagnosis"/> the status
/// screen uses, so "fixed" means what that screen was telling the user when they clicked.
/// </remarks>
public sealed class PrinterFixRunner
{
    readonly IPrinterSystem system;
    readonly TimeProvider _time;

    public PrinterFixRunner(IPrinterSystem system, TimeProvider? time = null)
    {
        this.system = system;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Works through the plan the issue suggests, re-diagnosing after each fix, and stops at the first one that works.</summary>
    /// <param name="report">Where things stand now.</param>
    public async Task<PrinterFixRun> FixMyPrinterAsync(
        PrinterReport report,
        IProgress<OperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var plan = PrinterFixPlanner.Plan(report);
        var attempts = new List<PrinterFixAttempt>();
        var current = report;
        // Falls back to the asked name when the printer wasn't found, so starting the spooler can
        // still be followed by a fresh diagnosis. With no name at all, nothing runs.
        var name = report.Printer?.Name ?? report.AskedName;

        // plan.Count is read on every pass because the plan can grow inside the loop.
        for (var i = 0; i < plan.Count && name is not null; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fix = plan[i];
            progress?.Report(new OperationProgress(
                PrinterFixPlanner.Title(fix),
                i * 100.0 / plan.Count,
                StepLabel: $"Fix {i + 1} of {plan.Count}"));

            // Each fix is given the latest report, so it acts on what the previous fix left
            // behind.
            var outcome = await ApplyAsync(fix, current, cancellationToken);
            attempts.Add(new PrinterFixAttempt(fix, outcome));

            // Half a step on: with four fixes, fix 1 reports 0% and then 12.5%. A growing plan can
            // make the percentage step back.
            progress?.Report(new OperationProgress(
                "Checking whether that fixed it",
                (i + 0.5) * 100.0 / plan.Count,
                StepLabel: $"Fix {i + 1} of {plan.Count}"));

            // A fresh diagnosis on the same system and clock; its own progress isn't forwarded.
            current = await new PrinterDiagnosis(system, _time).RunAsync(name, cancellationToken: cancellationToken);
            if (current.IsReady)
            {
                return new PrinterFixRun(attempts, current, fix, OfferDeepClean: false);
            }

            // A fix can bring the next problem into view (a started spooler shows the queue for the first time):
            // its fixes join the plan, so one "Fix my printer" sees it through.
            plan = [.. plan, .. PrinterFixPlanner.Plan(current).Except(plan)];
        }

        // Two situations where the tool has done what it can and the user now needs advice from IT:

        // A job still won't clear.
        var offerDeepClean = current.StuckJobs.Count > 0
            // The printer won't answer and other jobs came back.
            || (current.Verdict is PrinterVerdict.Offline or PrinterVerdict.Error && current.OtherJobs.Count > 0);

        return new PrinterFixRun(attempts, current, null, offerDeepClean);
    }

    /// <summary>Applies one fix. A fix that can't run for want of a printer comes back as not run.</summary>
    public async Task<FixOutcome> ApplyAsync(PrinterFix fix, PrinterReport report, CancellationToken cancellationToken = default)
    {
        // Only the found printer's name is used. Resume and RemoveStuckJobs with no printer fall
        // to the default case; the spooler fixes need no name.
        var name = report.Printer?.Name;

        switch (fix)
        {
            case PrinterFix.StartSpooler:
                return await system.StartSpoolerAsync(cancellationToken)
                    ? new FixOutcome(true, "The Print Spooler is running.")
                    : new FixOutcome(false, "Windows didn't start the Print Spooler.");

            case PrinterFix.Resume when name is not null:
                return await system.ResumeAsync(name, cancellationToken);

            case PrinterFix.RemoveStuckJobs when name is not null:
                // Cancels only the jobs that were stuck in the given report, by Id.
                return report.StuckJobs.Count == 0
                    ? new FixOutcome(false, "No stuck documents to remove.")
                    : await system.CancelJobsAsync(name, report.StuckJobs.Select(j => j.Id).ToList(), cancellationToken);

            case PrinterFix.RestartSpooler:
                return await RestartSpoolerAsync(cancellationToken);

            case PrinterFix.DeepClean:
                return await DeepCleanAsync(cancellationToken);

            // Also reached by any fix not handled above.
            default:
                return new FixOutcome(false, "Not run: no printer selected.");
        }
    }

    /// <summary>Removes a hand-picked set of jobs. Used when the user takes the choice rather than the tool.</summary>
    public Task<FixOutcome> RemoveJobsAsync(string printerName, IReadOnlyList<uint> jobIds, CancellationToken cancellationToken = default)
        => system.CancelJobsAsync(printerName, jobIds, cancellationToken);

    public async Task<FixOutcome> RestartSpoolerAsync(CancellationToken cancellationToken = default)
    {
        var stopped = false;
        try
        {
            // If stopping throws or is cancelled, the finally block still restarts the spooler.
            stopped = await system.StopSpoolerAsync(cancellationToken);
        }
        finally
        {
            // Whatever state stopping left the spooler in, start it again.
            await EnsureRunningAsync();
        }

        // Read after the restart attempts, so it reflects the end state.
        var running = system.Spooler() == SpoolerState.Running;
        // Any outcome where the spooler isn't running, whether or not it stopped, reports that it
        // didn't start.
        return (stopped, running) switch
        {
            (true, true) => new FixOutcome(true, "The Print Spooler was restarted and is running."),
            (false, true) => new FixOutcome(false,
                "Windows didn't stop the Print Spooler, so it wasn't restarted. It's still running."),
            _ => new FixOutcome(false,
                "The Print Spooler didn't start again. Restart the PC to bring printing back."),
        };
    }

    public async Task<FixOutcome> DeepCleanAsync(CancellationToken cancellationToken = default)
    {
        var deleted = 0;
        var stopped = false;

        try
        {
            // Spool files are only ever touched once this stop has succeeded.
            stopped = await system.StopSpoolerAsync(cancellationToken);

            // Delete the spool files only once the spooler has actually stopped.
            if (stopped)
            {
                deleted = system.DeleteSpoolFiles();
            }
        }
        finally
        {
            await EnsureRunningAsync();
        }

        // By now the spooler has been started again, even though nothing was deleted.
        if (!stopped)
        {
            return new FixOutcome(false,
                "Windows didn't stop the Print Spooler, so the queue wasn't cleared. Nothing was deleted.");
        }

        var running = system.Spooler() == SpoolerState.Running;
        // 1 gives "1 queued file removed."; 3 gives "3 queued files removed."
        var summary = deleted == 0
            ? "The spool folder was already empty."
            : $"{deleted} queued file{(deleted == 1 ? string.Empty : "s")} removed.";

        return running
            ? new FixOutcome(true, $"The print queue was deep cleaned. {summary} The Print Spooler is running again.")
            : new FixOutcome(false, $"{summary} The Print Spooler didn't start again. Restart the PC to bring printing back.");
    }

    public Task<FixOutcome> PrintTestPageAsync(string printerName, CancellationToken cancellationToken = default)
        => system.PrintTestPageAsync(printerName, cancellationToken);

    public Task<FixOutcome> SetDefaultAsync(string printerName, CancellationToken cancellationToken = default)
        => system.SetDefaultAsync(printerName, cancellationToken);

    public Task<FixOutcome> RemovePrinterAsync(string printerName, CancellationToken cancellationToken = default)
        => system.RemovePrinterAsync(printerName, cancellationToken);

    /// <summary>
    /// Starts the spooler, trying up to three times until it is running, because a single start doesn't always win on a
    /// stressed spooler.
    /// </summary>
    async Task EnsureRunningAsync()
    {
        // Start is always called at least once, even if the spooler is already running, and at
        // most three times. CancellationToken.None means a cancelled run still leaves the spooler
        // started.
        var attempt = 0;
        do
        {
            await system.StartSpoolerAsync(CancellationToken.None);
            attempt++;
        }
        while (attempt < 3 && system.Spooler() != SpoolerState.Running);
    }
}
