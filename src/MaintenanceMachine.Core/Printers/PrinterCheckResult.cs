using MaintenanceMachine.Core.Network;

namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// The outcome of examining one layer of printing, kept with its evidence.
/// </summary>
/// <param name="Check">What was looked at.</param>
/// <param name="Status">Whether it passed, failed or couldn't be determined.</param>
/// <param name="Summary">A short sentence, safe to show a non-technical user.</param>
/// <param name="Details">
/// Raw lines behind the summary. Never shown in plain mode; the task log and
/// Technical mode rely on them.
/// </param>
public sealed record PrinterCheckResult(
    PrinterCheck Check,
    CheckStatus Status,
    string Summary,
    IReadOnlyList<string> Details);
