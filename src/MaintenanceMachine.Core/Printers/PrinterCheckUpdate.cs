using MaintenanceMachine.Core.Network;

namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// A printer check's new status, with its result once it has one.
/// </summary>
public sealed record PrinterCheckUpdate(
    PrinterCheck Check,
    CheckStatus Status,
    PrinterCheckResult? Result = null);
