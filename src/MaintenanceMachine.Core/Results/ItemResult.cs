namespace MaintenanceMachine.Core.Results;

/// <summary>
/// What happened to one thing the tool tried to do. Every non-success outcome carries the
/// reason the report prints verbatim, so a "Skipped" or a "Failed" always explains itself
/// to whoever reads the report.
/// </summary>
public sealed record ItemResult(
    string Item,           // path or label, relative to its scope
    ItemOutcome Outcome,
    string? Reason = null, // required for Skipped/Failed
    long Bytes = 0)        // bytes reclaimed (0 when not applicable)
{
    /// <summary>
    /// Byte counts are also accepted for skipped and failed items, but only succeeded bytes are
    /// totalled by the report.
    /// </summary>
    public static ItemResult Succeeded(string item, long bytes = 0) =>
        new(item, ItemOutcome.Succeeded, Bytes: bytes);

    public static ItemResult Skipped(string item, string reason, long bytes = 0) =>
        new(item, ItemOutcome.Skipped, RequireReason(reason), bytes);

    public static ItemResult Failed(string item, string reason, long bytes = 0) =>
        new(item, ItemOutcome.Failed, RequireReason(reason), bytes);

    /// <summary>
    /// A null, empty or whitespace-only reason throws, so a Skipped or Failed result cannot be
    /// built without an explanation.
    /// </summary>
    private static string RequireReason(string? reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? throw new ArgumentException("Skipped and failed results must explain why.", nameof(reason))
            : reason;
}
