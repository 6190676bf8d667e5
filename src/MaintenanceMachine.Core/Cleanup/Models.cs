using MaintenanceMachine.Core.Results;

namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// A removable file, as seen at scan time. Cleaning re-checks size and last-write time and leaves a file alone if it
/// changed, so removal is still bound to exactly what was reviewed.
/// </summary>
public sealed record CleanupFile(string Path, long Length, DateTime LastWriteTimeUtc, string LocationRoot);

/// <summary>
/// Something a scan found and is leaving alone, with the reason shown to the user in the same words every time, e.g.
/// <c>"In use by a running program — it can be removed after the program closes or the PC restarts"</c>.
/// </summary>
/// <param name="Length">
/// What removing it would have freed, where that is known. Whatever it is, it has already been left out of the scan's
/// estimated freed size.
/// </param>
public sealed record KeptItem(string Path, string Reason, long Length = 0);

/// <summary>
/// What a scan found for one category. Only files that are both old enough and not in use are counted in
/// <see cref="RemovableBytes"/>, so the scan never promises a figure cleaning could not reach.
/// </summary>
public sealed class CategoryScanResult
{
    /// <summary>
    /// The lists start empty and only the scanner fills them. A category that is unavailable or
    /// cancelled keeps them empty.
    /// </summary>
    public CategoryScanResult(CleanupCategory category) => Category = category;

    public CleanupCategory Category { get; }

    /// <summary>Files this scan would delete if the matching program is closed (when that is a condition).</summary>
    public List<CleanupFile> Removable { get; } = new();

    /// <summary>Files found but left alone, each with the exact reason shown to the user.</summary>
    public List<KeptItem> Kept { get; } = new();

    /// <summary>Locations that could not be read during the scan, reported rather than aborting the whole scan.</summary>
    public List<KeptItem> Unreadable { get; } = new();

    /// <summary>Files skipped because they changed too recently to be safely reapable (minimum-age rule).</summary>
    public int RecentCount { get; set; }

    /// <summary>How many bytes were skipped because they changed too recently to be safely reapable.</summary>
    public long RecentBytes { get; set; }

    /// <summary>Items currently in the Recycle Bin, when <see cref="Category"/> is <see cref="CleanupKind.RecycleBin"/>.</summary>
    public long RecycleBinItems { get; set; }

    /// <summary>Total size of those items, when <see cref="Category"/> is <see cref="CleanupKind.RecycleBin"/>.</summary>
    public long RecycleBinBytes { get; set; }

    /// <summary>Estimated space cleaning could reclaim.</summary>
    public long RemovableBytes => Category.Kind == CleanupKind.RecycleBin ? RecycleBinBytes : Removable.Sum(f => f.Length);

    /// <summary>How many things cleaning would remove — files in general, but Recycle Bin items for that category.</summary>
    public long RemovableCount => Category.Kind == CleanupKind.RecycleBin ? RecycleBinItems : Removable.Count;

    /// <summary>The space found but left alone.</summary>
    public long KeptBytes => Kept.Sum(k => k.Length);
}

/// <summary>
/// The outcome of a whole scan. Shaped to render as the per-category table the cleaner shows before anything is
/// removed.
/// </summary>
public sealed class CleanupScanResult
{
    /// <summary>
    /// After a cancel, the list ends at the category being scanned. Later categories are absent,
    /// not empty.
    /// </summary>
    public CleanupScanResult(IReadOnlyList<CategoryScanResult> categories, bool wasCancelled)
    {
        Categories = categories;
        WasCancelled = wasCancelled;
    }

    public IReadOnlyList<CategoryScanResult> Categories { get; }

    /// <summary>True when the user stopped the scan part-way; the totals then reflect only what was found so far.</summary>
    public bool WasCancelled { get; }

    /// <summary>
    /// Recycle Bin categories add the bin's size. Kept, recent and unreadable files are never
    /// included.
    /// </summary>
    public long RemovableBytes => Categories.Sum(c => c.RemovableBytes);
    /// <summary>
    /// This mixes files with Recycle Bin items, so it is a count of things, not of files alone.
    /// </summary>
    public long RemovableCount => Categories.Sum(c => c.RemovableCount);
}
