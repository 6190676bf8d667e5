namespace MaintenanceMachine.Core.Printers;

using MaintenanceMachine.Core.Network;

/// <summary>One printer's record in the local printer store.</summary>
/// <param name="LastAnswered">When it last said it was there.</param>
/// <param name="SilentSince">
/// When it first stopped answering. Null while it's answering. This is what "last responded" means: if it's set, the printer
/// hasn't responded since then.
/// </param>
/// <param name="SilentChecks">Checks that have come back with nothing, in a row.</param>
public sealed record PrinterSighting(DateTimeOffset? LastAnswered, DateTimeOffset? SilentSince, int SilentChecks);

/// <summary>What's stored for the Printer tab between runs.</summary>
public sealed record PrinterHistoryData(Dictionary<string, PrinterSighting> Printers);

/// <summary>
/// Remembers, for each printer, when it last answered and when it first went silent. Local only, and deliberately
/// small: one record per name.
/// </summary>
public sealed class PrinterHistory
{
    /// <summary>How long silent before a printer counts as old.</summary>
    public static readonly TimeSpan OldAfter = TimeSpan.FromDays(30);

    /// <summary>Silent checks in a row before a printer can count as old.</summary>
    public const int MinimumSilentChecks = 3;

    private readonly IStateStore<PrinterHistoryData> store;
    readonly TimeProvider _time;

    public PrinterHistory(IStateStore<PrinterHistoryData> store, TimeProvider? time = null)
    {
        this.store = store;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Records what the latest result said about a network printer. Does nothing for any other printer.</summary>
    public void Note(PrinterReport report)
    {
        // Only network printers are recorded; any other report leaves the store untouched.
        if (report.Printer is not { } printer || printer.Kind != PrinterKind.Network)
        {
            return;
        }

        var reachable = report.Checks.FirstOrDefault(c => c.Check == PrinterCheck.Reachable);
        // A skipped check or a warning leaves the stored record as it was.
        if (reachable is null || reachable.Status is not (CheckStatus.Passed or CheckStatus.Failed))
        {
            // We don't know either way, so we don't fake it: the last record stays as it was, which is the truth as far
            // as anyone knows.
            return;
        }

        var now = _time.GetUtcNow();
        // With nothing stored yet, a new empty record set is used.
        var data = store.Load() ?? new PrinterHistoryData(new Dictionary<string, PrinterSighting>());
        // before is null the first time a printer is seen.
        data.Printers.TryGetValue(printer.Name, out var before);

        // An answer clears SilentSince and the count. Silence keeps LastAnswered and sets
        // SilentSince only on the first silent check. Silent on days 1, 2 and 40 gives SilentSince
        // day 1 and SilentChecks 3.
        data.Printers[printer.Name] = reachable.Status == CheckStatus.Passed
            ? new PrinterSighting(LastAnswered: now, SilentSince: null, SilentChecks: 0)
            // The first time it goes silent is when the silence begins.
            : new PrinterSighting(before?.LastAnswered, before?.SilentSince ?? now, (before?.SilentChecks ?? 0) + 1);

        // The whole record set is saved each time, not just this printer's entry.
        store.Save(data);
    }

    /// <summary>The stored record for the printer, or null if there is none.</summary>
    public PrinterSighting? Get(string printerName)
        => store.Load()?.Printers.GetValueOrDefault(printerName);

    /// <summary>True when the printer has now been silent long enough, and for enough checks, to be worth pointing out.</summary>
    public bool IsOld(string printerName)
        => Get(printerName) is { SilentSince: { } since, SilentChecks: >= MinimumSilentChecks }
           && _time.GetUtcNow() - since >= OldAfter;

    /// <summary>The short reminder of how long it's been silent.</summary>
    public string? SilentText(string printerName)
        => Get(printerName) is { SilentSince: { } since }
            ? LocalDay(since) >= _time.GetLocalNow().Date
                ? "Not answering (first noticed today)"
                : $"Hasn't answered since {since.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture)}"
            : null;

    /// <summary>The four parts of the question asked before removing one. Kept out of the UI so the wording of a consequential question can be tested.</summary>
    public (string Title, string Body, string YesLabel, string NoLabel) RemoveConfirmation(string printerName)
    {
        // A date appears only when the silence began before today in local time. Otherwise, or
        // with no record, the plainer wording is used.
        var status = Get(printerName) is { SilentSince: { } since } && LocalDay(since) < _time.GetLocalNow().Date
            ? $"It hasn't answered since {since.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture)}."
            : "It isn't answering.";

        return ($"Remove {printerName}?",
            $"{status} Remove it if it's an old printer you no longer use. To use it again you'd add it back in Settings → Bluetooth & devices → Printers & scanners, which may need its driver.",
            "Remove it", "Keep it");
    }

    /// <summary>The day a time fell on where the person is, since "today" and the date shown are theirs.</summary>
    private DateTime LocalDay(DateTimeOffset time) => TimeZoneInfo.ConvertTime(time, _time.LocalTimeZone).Date;

    /// <summary>Removes a printer from the store, for when it has been taken out by hand.</summary>
    public void Forget(string printerName)
    {
        var data = store.Load();
        // Saves only when a record was actually removed.
        if (data is not null && data.Printers.Remove(printerName))
        {
            store.Save(data);
        }
    }
}
