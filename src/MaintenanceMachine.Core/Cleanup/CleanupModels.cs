using MaintenanceMachine.Core.Results;

namespace MaintenanceMachine.Core.Cleanup;

/// <summary>A directory to delete from. Files matching Pattern older than MinAge are eligible.</summary>
public sealed record CleanupLocation(string Root, string Pattern = "*", bool Recursive = true, TimeSpan MinAge = default);

/// <summary>One thing the cleanup can free.</summary>
public sealed record CleanupCategory
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public CleanupKind Kind { get; init; }
    public bool SelectedByDefault { get; init; } = true;
    public string? Warning { get; init; }
    /// <summary>
    /// With no locations, a category finds nothing. CleanupLocation's MinAge defaults to zero,
    /// which the scanner treats as no age rule.
    /// </summary>
    public IReadOnlyList<CleanupLocation> Locations { get; init; } = Array.Empty<CleanupLocation>();
    /// <summary>Executables that must be closed first.</summary>
    public IReadOnlyList<string> RequiresClosed { get; init; } = Array.Empty<string>();
    /// <summary>
    /// When null, BlockingProgram falls back to the executables joined by commas, such as "msedge".
    /// </summary>
    public string? RequiresClosedName { get; init; }
    /// <summary>The program named in "close it to clean these files": the display name, else the executables.</summary>
    public string BlockingProgram => RequiresClosedName ?? string.Join(", ", RequiresClosed);
    /// <summary>Why this category can't run right now. Null = runnable.</summary>
    public string? UnavailableReason { get; init; }
    /// <summary>
    /// Both scanner and executor pass over an unavailable category without touching it.
    /// </summary>
    public bool IsAvailable => UnavailableReason is null;
}

public sealed class CategoryCleanResult
{
    public CategoryCleanResult(CleanupCategory category)
    {
        Category = category;
        // The report takes the category's display name.
        Report = new(category.Name);
    }
    public CleanupCategory Category { get; }
    public OperationReport Report { get; }
}

public sealed class CleanupRunResult
{
    public CleanupRunResult(IReadOnlyList<CategoryCleanResult> categories, bool wasCancelled)
    {
        Categories = categories;
        WasCancelled = wasCancelled;
    }
    public IReadOnlyList<CategoryCleanResult> Categories { get; }
    public bool WasCancelled { get; }
    /// <summary>
    /// Only succeeded items count. The Recycle Bin adds its measured drop, or 0 when it could not
    /// be re-measured.
    /// </summary>
    public long FreedBytes => Categories.Sum(c => c.Report.SucceededBytes);
    public int RemovedCount => Categories.Sum(c => c.Report.SucceededCount);
    public int SkippedCount => Categories.Sum(c => c.Report.SkippedCount);
    public int FailedCount => Categories.Sum(c => c.Report.FailedCount);
}
