using System.IO.Enumeration;

using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// Finds what a selection of cleanup categories would remove, without removing anything.
/// </summary>
/// <remarks>
/// <para>
/// Nothing is ever called from this class that deletes or empties anything: the whole of the Scan screen's guarantee
/// that trying a scan is free rests on it. A scan the user cancels is turned into
/// <see cref="CleanupScanResult.WasCancelled"/> and keeps what it found.
/// </para>
/// <para>
/// A folder that cannot be read does not end the scan: the rest still shows, with that part of the total unknown.
/// </para>
/// </remarks>
public sealed class CleanupScanner
{
    private readonly ICleanupFileSystem _fs;
    private readonly IRecycleBin _recycleBin;
    private readonly ICleanupHistory _history;
    private readonly TimeProvider _time;

    /// <summary>Creates the scanner with its file-system, Recycle Bin, history, and clock dependencies injected.</summary>
    public CleanupScanner(ICleanupFileSystem fs, IRecycleBin recycleBin, ICleanupHistory history, TimeProvider? time = null)
    {
        _fs = fs;
        _recycleBin = recycleBin;
        _history = history;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Scans <paramref name="categories"/>, in order.
    /// </summary>
    public CleanupScanResult Scan(IReadOnlyList<CleanupCategory> categories,
        IProgress<OperationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var results = new List<CategoryScanResult>();

        // A file can be found from two configured paths that overlap, so it is counted, and later deleted, only once.
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One instant serves the whole scan, so every age test is measured from the same moment.
        var now = _time.GetUtcNow().UtcDateTime;

        try
        {
            for (var c = 0; c < categories.Count; c++)
            {
                var category = categories[c];
                var result = new CategoryScanResult(category);
                results.Add(result);

                // Progress moves by category, not by bytes: with 4 categories it reads 0, 25, 50,
                // 75, then 100 at the end.
                var percent = 100.0 * c / categories.Count;
                progress?.Report(new OperationProgress("Scanning: " + category.Name, percent));

                // The result is still added, empty, so the category shows in the table.
                if (!category.IsAvailable)
                {
                    // A known, finite rule: this program simply is not installed here. Not an error.
                    continue;
                }
                if (category.Kind == CleanupKind.RecycleBin)
                {
                    ScanRecycleBin(result);
                    continue;
                }

                foreach (var location in category.Locations)
                {
                    ScanLocation(result, location, seenFiles, now, progress, percent, cancellationToken);
                }
            }

            progress?.Report(new OperationProgress("Scan complete", 100.0));
            return new CleanupScanResult(results, wasCancelled: false);
        }
        catch (OperationCanceledException)
        {
            // A scan is the one place a cancellation is not a failure: what was found so far is shown, unchanged.
            return new CleanupScanResult(results, wasCancelled: true);
        }
    }

    private void ScanRecycleBin(CategoryScanResult result)
    {
        try
        {
            // Query returns bytes first, then items.
            var (bytes, items) = _recycleBin.Query();
            result.RecycleBinItems = items;
            result.RecycleBinBytes = bytes;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A Recycle Bin that cannot be read is reported with the reason given; the rest of the scan carries on.
            result.Unreadable.Add(new KeptItem("Recycle Bin", CleanupReasons.FolderUnreadable + ": " + ex.Message));
        }
    }

    private void ScanLocation(CategoryScanResult result, CleanupLocation location,
        HashSet<string> seenFiles, DateTime now, IProgress<OperationProgress>? progress, double percent, CancellationToken cancellationToken)
    {
        // Files keep this normalized root as LocationRoot, and cleaning re-checks each path
        // against it.
        var root = CleanupPaths.Normalize(location.Root);
        // A missing folder just has nothing to clean, so it is not reported as unreadable.
        if (!_fs.DirectoryExists(root))
        {
            return;
        }

        // A location that is itself a re-parse point could take this walk anywhere on the drive it points at, so it
        // is left alone like any other linked folder.
        if (_fs.IsReparsePoint(root))
        {
            result.Unreadable.Add(new KeptItem(root, CleanupReasons.LinkedFolder));
            return;
        }

        // An explicit stack walks deep folder trees without the call stack growing with their
        // depth.
        var pending = new Stack<string>();
        pending.Push(root);

        var lastReport = _time.GetTimestamp();
        while (pending.Count > 0)
        {
            // Throwing here reaches Scan's catch, which keeps what was found so far.
            cancellationToken.ThrowIfCancellationRequested();
            var folder = pending.Pop();

            // Report sparingly: once a quarter second is enough to be read as liveness, and keeps a scan of hundreds
            // of thousands of files from flooding the progress host.
            if (_time.GetElapsedTime(lastReport) > TimeSpan.FromMilliseconds(250))
            {
                progress?.Report(new OperationProgress("Scanning: " + result.Category.Name, percent, folder));
                lastReport = _time.GetTimestamp();
            }

            IReadOnlyList<FileSystemEntry> entries;
            try
            {
                entries = _fs.GetEntries(folder);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // A folder that moved on, or that Windows will not show, ends nothing: it is reported, and the rest of
                // the location is still looked at.
                result.Unreadable.Add(new KeptItem(folder, CleanupReasons.FolderUnreadable));
                continue;
            }

            foreach (var entry in entries)
            {
                if (entry.IsDirectory)
                {
                    // Never descend into a re-parse point: a file reached through one could lie outside the root
                    // it would later be deleted by.
                    if (location.Recursive && !entry.IsReparsePoint)
                    {
                        pending.Push(entry.Path);
                    }
                    continue;
                }

                // Add comes last, so a link or a non-matching name never claims a path. A claimed
                // file is counted once, whether it turns out removable, recent or kept.
                if (entry.IsReparsePoint || !MatchesPattern(location.Pattern, entry.Path) || !seenFiles.Add(entry.Path))
                {
                    continue; // a link, not this category's file, or already counted from another root
                }
                // With a 7-day MinAge, a file written 3 days ago is recent. A last-write time in
                // the future also counts as recent.
                if (location.MinAge > TimeSpan.Zero && now - entry.LastWriteTimeUtc < location.MinAge)
                {
                    result.RecentCount++;
                    result.RecentBytes += entry.Length;
                    continue; // too recent to be sure nothing holds it
                }

                // The normalized root is passed on, the same root the walk was confined to.
                Classify(result, entry, root);
            }
        }
    }

    private void Classify(CategoryScanResult result, FileSystemEntry entry, string root)
    {
        DeleteCheck check;
        try
        {
            check = _fs.CheckDelete(entry.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Say the file could not be checked and carry on, rather than letting one file abort a whole category.
            result.Kept.Add(new KeptItem(entry.Path, CleanupReasons.CheckFailed, entry.Length));
            return;
        }

        switch (check)
        {
            case DeleteCheck.Deletable:
                // Known up front rather than rediscovered: re-offering a file Windows refused last time would waste
                // the run and imply it might work this time.
                if (_history.WasRefused(entry.Path, entry.Length, entry.LastWriteTimeUtc))
                {
                    result.Kept.Add(new KeptItem(entry.Path, CleanupReasons.RefusedLastTime, entry.Length));
                }
                else
                {
                    result.Removable.Add(new CleanupFile(entry.Path, entry.Length, entry.LastWriteTimeUtc, root));
                }
                break;
            case DeleteCheck.InUse:
                result.Kept.Add(new KeptItem(entry.Path, CleanupReasons.InUse, entry.Length));
                break;
            case DeleteCheck.AccessDenied:
                result.Kept.Add(new KeptItem(entry.Path, CleanupReasons.AccessDenied, entry.Length));
                break;
            // Gone between the directory enumeration and this check: nothing to clean, and nothing to report.
        }
    }

    /// <summary>
    /// "*" skips matching entirely. Otherwise only the file name is matched, ignoring case: "*.tmp"
    /// matches "A.TMP".
    /// </summary>
    private static bool MatchesPattern(string pattern, string path) =>
        pattern == "*" || FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), Path.GetFileName(path.AsSpan()), ignoreCase: true);
}
