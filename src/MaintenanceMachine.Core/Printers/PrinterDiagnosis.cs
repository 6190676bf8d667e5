/*
 * Runs four printer checks in a fixed order against an IPrinterSystem: the Print Spooler, the
 * printer's own state, whether it answers on the network, and its queue. It then condenses them
 * into a PrinterReport with a verdict, advice and the stuck and other jobs. The local functions
 * Start, Record and Finish share the results and advice lists of one RunAsync call. Each check
 * calls Start, then Record. Every exit, early or normal, goes through Finish, so each step in
 * Steps ends with exactly one result.
 */
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.Core.Printers;

public sealed class PrinterDiagnosis
{
    private IPrinterSystem _system;
    private readonly TimeProvider _time;

    public PrinterDiagnosis(IPrinterSystem system, TimeProvider? time = null)
    {
        _system = system;
        // With no clock passed in, the system clock is used; a caller can pass another
        // TimeProvider to control when queued jobs count as stuck.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// The order here sets the step numbers and percentages reported by Start, and which steps
    /// Finish fills in as skipped.
    /// </summary>
    public static IReadOnlyList<PrinterCheck> Steps { get; } =
        [PrinterCheck.Spooler, PrinterCheck.Printer, PrinterCheck.Reachable, PrinterCheck.Queue];

    public async Task<PrinterReport> RunAsync(
        string printerName,
        IProgress<OperationProgress>? progress = null,
        IProgress<PrinterCheckUpdate>? checks = null,
        CancellationToken cancellationToken = default)
    {
        var results = new List<PrinterCheckResult>();
        var advice = new List<UserAdvice>();

        void Start(PrinterCheck check, string stage)
        {
            // The position in Steps gives the progress figure, e.g. Reachable is index 2, so 100.0
            // * 2 / 4 = 50% and the label reads "Step 3 of 4".
            var number = Steps.ToList().IndexOf(check);
            checks?.Report(new PrinterCheckUpdate(check, CheckStatus.Running));
            progress?.Report(new OperationProgress(stage, 100.0 * number / Steps.Count, StepLabel: $"Step {number + 1} of {Steps.Count}"));
        }

        void Record(PrinterCheck check, CheckStatus status, string summary, params string[] details)
        {
            var result = new PrinterCheckResult(check, status, summary, details);
            results.Add(result);
            checks?.Report(new PrinterCheckUpdate(check, status, result));
        }

        PrinterReport Finish(PrinterVerdict verdict, PrinterInfo? printer, IReadOnlyList<PrintJob> stuck, IReadOnlyList<PrintJob> other)
        {
            // Any step that never recorded a result is marked Skipped, e.g. after a stopped
            // spooler the Printer, Reachable and Queue steps each get "Not checked".
            foreach (var skipped in Steps.Where(s => results.All(r => r.Check != s)))
            {
                Record(skipped, CheckStatus.Skipped, "Not checked", "An earlier step has to work first.");
            }
            progress?.Report(new OperationProgress("Finished", 100));
            var (headline, plain) = PrinterText.Verdict(verdict, printer);
            // Skipped entries are appended last, so results are sorted by the check value before
            // going into the report.
            return new PrinterReport(printer, verdict, headline, plain, results.OrderBy(r => r.Check).ToList(), stuck, other, advice) { AskedName = printerName };
        }

        // 1. The spooler. Nothing prints without it, whatever else is true.
        Start(PrinterCheck.Spooler, "Checking the Print Spooler");
        // The token passed to Task.Run only stops the work from starting once cancelled; it does
        // not interrupt a Spooler call already running.
        var spooler = await Task.Run(_system.Spooler, cancellationToken);
        if (spooler != SpoolerState.Running)
        {
            Record(PrinterCheck.Spooler, CheckStatus.Failed,
                spooler == SpoolerState.Missing ? "The Print Spooler is missing" : "Printing is switched off in Windows",
                $"The Print Spooler service is {spooler.ToString().ToLowerInvariant()}. Nothing can print until it runs.");
            // Even with the spooler down, the printer is looked up so the verdict text can name
            // it; it is null when no name matches exactly.
            var printer = (await Task.Run(_system.Printers, cancellationToken)).FirstOrDefault(p => p.Name == printerName);
            return Finish(PrinterVerdict.SpoolerStopped, printer, [], []);
        }
        Record(PrinterCheck.Spooler, CheckStatus.Passed, "Printing is switched on",
            "The Print Spooler service is running.");

        // 2. The printer itself, as Windows sees it.
        Start(PrinterCheck.Printer, "Checking the printer");
        var printers = await Task.Run(_system.Printers, cancellationToken);
        var info = printers.FirstOrDefault(p => p.Name == printerName);
        if (info is null)
        {
            Record(PrinterCheck.Printer, CheckStatus.Failed, "This printer isn't installed anymore",
                $"Windows no longer lists \"{printerName}\".");
            return Finish(PrinterVerdict.NotFound, null, [], []);
        }

        var state = PrinterClassifier.StateText(info.State);
        // The first match wins: a known host address, then USB, then a WSD port, then a shared
        // port, otherwise the raw port name.
        var port = info.HostAddress is { } host ? $"On the network at {host}"
            : info.Kind == PrinterKind.Usb ? "Connected by USB"
            : PrinterClassifier.IsWsdPort(info.PortName) ? "On the network (found by Windows automatically)"
            : PrinterClassifier.IsSharedPort(info.PortName) ? $"Shared from another computer ({SharedFrom(info.PortName)})"
            : info.PortName;

        // Only Ready and Printing pass and Unknown only warns; every other state, such as Paused
        // or Offline, fails this step.
        var status = info.State switch
        {
            PrinterState.Ready or PrinterState.Printing => CheckStatus.Passed,
            PrinterState.Unknown => CheckStatus.Warning,
            _ => CheckStatus.Failed
        };
        // The low-supplies line is added only when the printer reports it, so a printer with full
        // supplies shows just the driver and port.
        Record(PrinterCheck.Printer, status, $"Windows says: {state}",
            info.LowSupplies
                ? new[] { info.DriverName, port, "Toner or ink is running low." }
                : new[] { info.DriverName, port });

        if (info.LowSupplies)
        {
            advice.Add(new UserAdvice("The printer says its toner or ink is running low. It can still print; order a replacement soon."));
        }
        if (PrinterClassifier.IsHardwareProblem(info.State))
        {
            advice.Add(new UserAdvice(PrinterText.HardwareAdvice(info.State)));
        }

        // 3. Is it on the network at all? This is the check Windows can't give you.
        Start(PrinterCheck.Reachable, "Checking the printer answers");
        // Starts as true so printers that are not probed (USB, hidden address, no network address)
        // never get the Unreachable verdict.
        var reachable = true;
        // Only a network printer with a known host address is actually probed; all other printers
        // take one of the two skipped branches below.
        if (info.Kind == PrinterKind.Network && info.HostAddress is { } address)
        {
            reachable = await _system.ReachableAsync(address, cancellationToken);
            if (reachable)
            {
                Record(PrinterCheck.Reachable, CheckStatus.Passed, "The printer answers on the network",
                    $"{address} is reachable.");
            }
            else
            {
                Record(PrinterCheck.Reachable, CheckStatus.Failed, "The printer doesn't answer on the network",
                    $"Nothing answered at {address}.");
                advice.Add(new UserAdvice("Make sure the printer is switched on and awake: press a button on it or wait a minute after turning it on."));
                advice.Add(new UserAdvice("Check the printer's screen or lights for a Wi-Fi problem. If it was moved or the router was replaced, it may have a new address: reconnect it with the printer maker's app, or re-add it in Settings → Printers & scanners."));
            }
        }
        else if (PrinterClassifier.AddressHidden(info))
        {
            // A hidden address means either a shared port or a WSD port, and the wording and
            // advice differ between the two.
            var shared = PrinterClassifier.IsSharedPort(info.PortName);
            Record(PrinterCheck.Reachable, CheckStatus.Skipped, "Its network address can't be checked directly",
                shared
                    ? $"It's shared from another computer ({SharedFrom(info.PortName)}). That computer has to be on for it to print."
                    : "Windows found this printer on the network by itself and doesn't keep its address, so Windows' own status is used instead.");
            // Only worth mentioning when the printer is actually offline; otherwise
            // the step above already decides whether it's broken.
            if (info.State == PrinterState.Offline)
            {
                advice.Add(new UserAdvice(shared
                    ? "Make sure the computer that shares this printer is switched on and awake, then check again."
                    : "Turn the printer on, or wake it by pressing a button on it. Windows usually finds it again within a minute or two; then check again."));
                advice.Add(new UserAdvice("Check the printer's screen or lights for a Wi-Fi problem. If it was moved or the router was replaced, re-add it in Settings → Bluetooth & devices → Printers & scanners."));
            }
        }
        else
        {
            Record(PrinterCheck.Reachable, CheckStatus.Skipped,
                info.Kind == PrinterKind.Usb ? "Connected by USB" : "Not a network printer",
                info.Kind == PrinterKind.Usb
                    ? "If it doesn't respond, check the USB cable at both ends and that the printer is on."
                    : "There's no network address to check.");
        }

        // 4. The queue.
        Start(PrinterCheck.Queue, "Checking the print queue");
        // Jobs are fetched by info.Name, which equals printerName because the lookup above matched
        // on it exactly.
        var jobs = await Task.Run(() => _system.Jobs(info.Name), cancellationToken);
        // One timestamp is taken so the stuck/other split and every job line are judged against
        // the same moment.
        var now = _time.GetUtcNow();
        var stuck = jobs.Where(j => j.IsStuck(now)).ToList();
        var other = jobs.Where(j => !j.IsStuck(now)).ToList();

        // An empty queue passes. Any stuck job fails the step, listing the stuck jobs plus a count
        // of those waiting behind them. Otherwise the waiting jobs are listed and the step passes.
        if (jobs.Count == 0)
        {
            Record(PrinterCheck.Queue, CheckStatus.Passed, "Nothing waiting to print", "The queue is empty.");
        }
        else if (stuck.Count > 0)
        {
            Record(PrinterCheck.Queue, CheckStatus.Failed,
                $"{Plural(stuck.Count, "document")} stuck in the queue",
                stuck.Select(j => PrinterText.JobLine(j, now)).Concat(other.Count > 0 ? [$"{Plural(other.Count, "other document")} waiting behind them."] : [])
                    .ToArray());
        }
        else
        {
            Record(PrinterCheck.Queue, CheckStatus.Passed, $"{Plural(other.Count, "document")} waiting",
                other.Select(j => PrinterText.JobLine(j, now)).ToArray());
        }

        // Earlier tests take priority: an unreachable printer is Unreachable whatever its state,
        // and a paused printer with stuck jobs is Paused. Offline and Error only apply when no
        // jobs are stuck.
        var verdict = !reachable ? PrinterVerdict.Unreachable
            : info.State == PrinterState.Paused ? PrinterVerdict.Paused
            : PrinterClassifier.IsHardwareProblem(info.State) ? PrinterVerdict.HardwareProblem
            : stuck.Count > 0 ? PrinterVerdict.StuckJobs
            : info.State == PrinterState.Offline ? PrinterVerdict.Offline
            : info.State == PrinterState.Error ? PrinterVerdict.Error
            : PrinterVerdict.Ready;

        return Finish(verdict, info, stuck, other);
    }

    /// <summary>
    /// Takes the computer name from a shared port, e.g. "\\office-pc\Laser" gives "office-pc".
    /// </summary>
    private static string SharedFrom(string portName) => portName.TrimStart('\\').Split('\\')[0];

    /// <summary>
    /// Adds a plain "s" for any count but 1, e.g. (1, "document") gives "1 document" and (3,
    /// "document") gives "3 documents"; 0 also takes the plural.
    /// </summary>
    private static string Plural(int count, string word) => count == 1 ? $"1 {word}" : $"{count} {word}s";
}
