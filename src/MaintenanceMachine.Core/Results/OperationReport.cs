namespace MaintenanceMachine.Core.Results;

/// <summary>
/// Every destructive operation returns one of these for display, so callers can show
/// per-item outcomes and skip reasons without parsing output text. Built by the operation,
/// consumed by the report display.
/// </summary>
public sealed class OperationReport(string operationName)
{
    private readonly List<ItemResult> _items = [];

    public string OperationName { get; } = operationName;

    // A cancelled operation is never a complete success, even with an all-clean item list.
    public bool WasCancelled { get; private set; }

    public IReadOnlyList<ItemResult> Items => _items;

    public int SucceededCount => _items.Count(i => i.Outcome == ItemOutcome.Succeeded);
    public int SkippedCount   => _items.Count(i => i.Outcome == ItemOutcome.Skipped);
    public int FailedCount    => _items.Count(i => i.Outcome == ItemOutcome.Failed);

    /// <summary>
    /// Bytes reported on skipped or failed items are left out of this total.
    /// </summary>
    public long SucceededBytes => _items.Where(i => i.Outcome == ItemOutcome.Succeeded).Sum(i => i.Bytes);

    /// <summary>
    /// An empty, uncancelled report counts as a complete success.
    /// </summary>
    public bool IsCompleteSuccess => !WasCancelled && SkippedCount == 0 && FailedCount == 0;

    /// <summary>
    /// No de-duplication: adding the same item twice counts it twice in every tally and byte total.
    /// </summary>
    public void Add(ItemResult result) => _items.Add(result);

    public void AddRange(IEnumerable<ItemResult> results) => _items.AddRange(results);

    public void MarkCancelled() => WasCancelled = true;
}
