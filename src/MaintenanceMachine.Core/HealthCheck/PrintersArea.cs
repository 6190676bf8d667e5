/*
 * Runs every installed printer that isn't virtual or on the ignored list through a printer
 * diagnosis, all at once, and turns the reports into per-printer items, offered fixes and hardware
 * advice. Each report is kept by printer name in _reports, which is what ApplyAsync works from, so
 * a printer can only be fixed after a check has seen it. Successful removals drop the printer from
 * both that cache and its history.
 */
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>Every printer through the same diagnosis the Printers page runs.</summary>
public sealed class PrintersArea(IPrinterSystem system, PrinterFixRunner fixes, PrinterHistory history, IStateStore<IgnoredPrinters> ignored, TimeProvider? time = null) : IHealthArea
{
    /// <summary>
    /// Case-insensitive so a fix target matches its report whatever the casing of the name.
    /// </summary>
    private readonly Dictionary<string, PrinterReport> _reports = new(StringComparer.OrdinalIgnoreCase);

    public HealthArea Area => HealthArea.Printers;
    public TimeSpan Timeout(HealthContext context) => TimeSpan.FromMinutes(2);

    public async Task<AreaResult> CheckAsync(HealthContext context, IProgress<string>? detail, CancellationToken cancellationToken)
    {
        // A missing ignored list counts as an empty one; names are compared case-insensitively.
        var skip = ignored.Load()?.Names ?? [];
        var printers = system.Printers().Where(p => p.Kind != PrinterKind.Virtual && !skip.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        if (printers.Count == 0)
        {
            // The "(some are ignored)" wording depends only on the ignored list having entries,
            // not on any of them being installed.
            var text = skip.Count > 0 ? "No printers to check (some are ignored)." : "No printers installed.";
            return new AreaResult(Area, AreaStatus.Good, text, [], [], []);
        }

        // Task.WhenAll keeps the order of the printers, so the items come out in the order the
        // system listed them.
        var reports = await Task.WhenAll(printers.Select(p => new PrinterDiagnosis(system, time).RunAsync(p.Name, cancellationToken: cancellationToken)));
        // Cleared only once every diagnosis has finished, so the previous reports stay available
        // until then.
        _reports.Clear();

        var items = new List<AreaItem>();
        var fixable = new List<HealthFix>();
        var asks = new List<string>();

        foreach (var report in reports)
        {
            var name = report.Printer?.Name ?? "Printer";
            _reports[name] = report;
            // A recheck after fixes leaves the history alone.
            if (!context.Recheck) history.Note(report);
            var unreachable = report.Verdict == PrinterVerdict.Unreachable;
            // For an unreachable printer, the history's own note replaces the headline when it has
            // one.
            items.Add(new AreaItem(name, report.Verdict == PrinterVerdict.Ready ? AreaStatus.Good : AreaStatus.NeedsAttention,
                unreachable && history.SilentText(name) is { } note ? note : report.Headline,
                report.Printer?.LowSupplies == true ? "Toner or ink is running low." : null,
                name, unreachable, unreachable && history.IsOld(name), true));

            // A fix is offered only when the planner has at least one step for this report.
            if (PrinterFixPlanner.Plan(report).Count > 0)
                fixable.Add(new HealthFix(Area, HealthFixKind.FixPrinter, $"Fix {name}", report.Explanation,
                    "Tries " + string.Join(", then ", PrinterFixPlanner.Plan(report).Select(f => PrinterFixPlanner.Title(f).ToLowerInvariant())) + ". Only stuck documents are removed.", "Nothing permanent changes.", "Under a minute",
                    true, name, null, false));
            // Hardware the program can't fix is passed on to the person.
            if (report.Verdict == PrinterVerdict.HardwareProblem)
                asks.AddRange(report.Advice.Select(a => $"{name}: {a.Text}"));
        }

        int trouble = items.Count(i => i.Status != AreaStatus.Good);
        // Example: 2 printers in trouble and nothing fixable, with every troubled item removable,
        // gives "2 printers aren't answering. If they're old printers, you can ignore or remove
        // them."
        var headline = trouble == 0
            ? printers.Count == 1 ? "Your printer is ready." : $"All {printers.Count} printers are ready."
            : items.All(i => i.CanRemovePrinter || i.Status == AreaStatus.Good) && fixable.Count == 0
                ? $"{Plural(trouble, "printer")} {(trouble == 1 ? "isn't" : "aren't")} answering. If {(trouble == 1 ? "it's an old printer" : "they're old printers")}, you can ignore or remove {(trouble == 1 ? "it" : "them")}."
                : $"{Plural(trouble, "printer")} need{ (trouble == 1 ? "s" : string.Empty) } attention.";
        return new AreaResult(Area, trouble == 0 ? AreaStatus.Good : AreaStatus.NeedsAttention, headline, items, fixable, asks);
    }

    public async Task<HealthFixOutcome> ApplyAsync(HealthFix fix, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        // A null target or a printer absent from the last check returns a failure without touching
        // anything.
        if (fix.Target is null || !_reports.TryGetValue(fix.Target, out var report))
            return new HealthFixOutcome(false, "That printer wasn't checked.", false, false);

        var run = await fixes.FixMyPrinterAsync(report, progress, cancellationToken);
        // The final report replaces the cached one, so a later fix starts from the printer's
        // latest state.
        _reports[fix.Target] = run.Final;
        // Without a step that fixed it, success means the printer ended up ready; a restart is
        // never asked for.
        return run.FixedBy is { } fixedBy
            ? new HealthFixOutcome(true, $"{fix.Target}: \"{PrinterFixPlanner.Title(fixedBy)}\" fixed it.", false, false)
            : new HealthFixOutcome(run.Final.IsReady, run.Final.IsReady ? $"{fix.Target} is ready." : $"{fix.Target}: {run.Final.Headline.ToLowerInvariant()}. See the Printers page for more.", false, false);
    }

    /// <summary>A printer the person keeps out of the check.</summary>
    public void Ignore(string printerName)
    {
        var current = ignored.Load() ?? new IgnoredPrinters([]);
        // Adding a name already on the list, in any casing, leaves it unchanged.
        if (!current.Names.Contains(printerName, StringComparer.OrdinalIgnoreCase)) current.Names.Add(printerName);
        ignored.Save(current);
    }

    public Task<FixOutcome> RemoveAsync(string printerName, CancellationToken cancellationToken = default)
        => RemoveAndForgetAsync(printerName, cancellationToken);

    public (string Title, string Body, string YesLabel, string NoLabel) RemoveConfirmation(string printerName)
        => history.RemoveConfirmation(printerName);

    private async Task<FixOutcome> RemoveAndForgetAsync(string printerName, CancellationToken cancellationToken)
    {
        var outcome = await fixes.RemovePrinterAsync(printerName, cancellationToken);
        // History and the cached report are only forgotten once removal actually succeeded.
        if (outcome.Succeeded)
        {
            history.Forget(printerName);
            _reports.Remove(printerName);
        }
        return outcome;
    }

    /// <summary>
    /// Plural(1, "printer") gives "1 printer"; Plural(3, "printer") gives "3 printers".
    /// </summary>
    private static string Plural(int count, string word) => count == 1 ? $"1 {word}" : $"{count} {word}s";
}
