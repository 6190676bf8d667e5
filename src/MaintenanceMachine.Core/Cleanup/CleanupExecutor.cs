using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Core.Results;

namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// Removes a scanned cleanup's removable files, re-checking each one at the moment of deletion.
/// </summary>
/// <remarks>
/// <para>
/// Cleaning is bound to the state the user reviewed, not re-decided afresh: a file that changed since the scan is
/// left alone. A category whose program is still open is skipped.
/// </para>
/// </remarks>
public sealed class CleanupExecutor
{
    // The HRESULTs Windows returns when a file is locked by another process (ERROR_SHARING_VIOLATION and
    // ERROR_LOCK_VIOLATION). Matching the number is more reliable than the English wording of Exception.Message,
    // which is only a prose restatement of the code and shifts with the OS language.
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    private readonly ICleanupFileSystem _fs;
    private readonly IRecycleBin _recycleBin;
    private readonly ICleanupHistory _history;
    private readonly IProcessInspector _processes;

    /// <summary>Creates the executor with its file-system, Recycle Bin, history and process services injected.</summary>
    public CleanupExecutor(ICleanupFileSystem fs, IRecycleBin recycleBin, ICleanupHistory history, IProcessInspector processes)
    {
        _fs = fs;
        _recycleBin = recycleBin;
        _history = history;
        _processes = processes;
    }

    /// <summary>Removes what <paramref name="scan"/> found. Cancelled files are reported as skipped; the run stands.</summary>
    public CleanupRunResult Clean(CleanupScanResult scan, IProgress<OperationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var categoryResults = new List<CategoryCleanResult>();
        var bytesRemoved = 0L;
        // The floor of 1 keeps the percentage from dividing by zero when the scan found nothing:
        // with 0 bytes, progress reads 0% instead of failing.
        var bytesTotal = Math.Max(1, scan.RemovableBytes);
        var cancelled = false;

        foreach (var catScan in scan.Categories)
        {
            var catResult = new CategoryCleanResult(catScan.Category);
            categoryResults.Add(catResult);

            // Once cancelled, every later category is still listed and marked cancelled, so the
            // report names each one.
            if (cancelled || cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                catResult.Report.MarkCancelled();
                continue;
            }
            if (!catScan.Category.IsAvailable)
            {
                continue; // not installed here: nothing to do.
            }

            progress?.Report(new OperationProgress($"Cleaning: {catScan.Category.Name}", 100.0 * bytesRemoved / bytesTotal));

            if (catScan.Category.Kind == CleanupKind.RecycleBin)
            {
                EmptyRecycleBin(catScan, catResult.Report);
                // The scanned size counts toward progress even when emptying failed, so the bar
                // still moves on.
                bytesRemoved += catScan.RecycleBinBytes;
                continue;
            }

            // This is checked again at cleaning time, since the program may have been opened after
            // the scan.
            var blockReason = BlockingReason(catScan.Category);
            if (blockReason is not null)
            {
                catResult.Report.AddRange(catScan.Removable.Select(f => ItemResult.Skipped(f.Path, blockReason, f.Length)));
                // Skipped bytes still advance progress, so the next category starts from its own
                // share.
                bytesRemoved += catScan.RemovableBytes;
                continue;
            }

            foreach (var file in catScan.Removable)
            {
                // Cancellation is checked between files, never during a delete. Files after the
                // break get no entry in the report.
                if (cancellationToken.IsCancellationRequested)
                {
                    cancelled = true;
                    catResult.Report.MarkCancelled();
                    break;
                }

                catResult.Report.Add(DeleteOne(file));
                bytesRemoved += file.Length;
                progress?.Report(new OperationProgress($"Cleaning: {catScan.Category.Name}", 100.0 * bytesRemoved / bytesTotal, file.Path));
            }

            // This also runs after a cancelled category, but only on folders of files this scan
            // offered.
            RemoveEmptyFolders(catScan);
        }

        // A history that cannot be saved does not turn a finished cleanup into a failure.
        try { _history.Save(); } catch (Exception ex) when (ex is not OperationCanceledException) { }

        // A null percentage on cancel shows no completion figure instead of a false 100%.
        progress?.Report(new OperationProgress(cancelled ? "Cleaning cancelled" : "Cleaning complete", cancelled ? null : 100.0));
        return new CleanupRunResult(categoryResults, cancelled);
    }

    private string? BlockingReason(CleanupCategory category)
    {
        if (category.RequiresClosed.Count == 0) return null;
        var program = category.BlockingProgram;
        try
        {
            return _processes.IsAnyRunning(category.RequiresClosed) ? CleanupReasons.CloseProgram(program) : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A check that fails counts as blocking: the category's files are skipped, not deleted
            // while the program might be running.
            return CleanupReasons.CouldNotCheckProgram(program);
        }
    }

    /// <summary>
    /// Deletes one file, or refuses with a reason. Anything that goes wrong here is that file's problem alone: the
    /// cleanup carries on with the rest, and the file stays for next time.
    /// </summary>
    private ItemResult DeleteOne(CleanupFile file)
    {
        try
        {
            return TryDeleteOne(file);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ItemResult.Failed(file.Path, CleanupReasons.Unexpected(ex.Message), file.Length);
        }
    }

    private ItemResult TryDeleteOne(CleanupFile file)
    {
        // Defence in depth: only ever remove files that are really inside an approved root, re-checked at deletion.
        if (!CleanupPaths.IsInside(file.Path, file.LocationRoot))
        {
            return ItemResult.Skipped(file.Path, CleanupReasons.OutsideLocation);
        }

        // The file is read again now: the scan's view may be stale.
        var current = _fs.GetFile(file.Path);
        if (current is null)
        {
            return ItemResult.Skipped(file.Path, CleanupReasons.AlreadyGone);
        }
        // Any change in size or last-write time since the scan means the user reviewed a different
        // file, so it is left alone.
        if (current.IsReparsePoint || current.Length != file.Length || current.LastWriteTimeUtc != file.LastWriteTimeUtc)
        {
            return ItemResult.Skipped(file.Path, CleanupReasons.ChangedSinceScan, file.Length);
        }

        try
        {
            _fs.DeleteFile(file);
            return ItemResult.Succeeded(file.Path, file.Length);
        }
        catch (UnsafeToDeleteException ex)
        {
            // Race: became a reparse point between our check and the delete.
            return ItemResult.Skipped(file.Path, ex.Reason, file.Length);
        }
        catch (IOException ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A file that is gone claims no bytes in the report.
            return ItemResult.Skipped(file.Path, CleanupReasons.AlreadyGone);
        }
        catch (IOException ex) when (ex.HResult is SharingViolation or LockViolation)
        {
            // Refusals are recorded with path, size and time, so the next scan can list the file
            // as refused last time instead of offering it again. In-use files count as skipped;
            // the outcomes below count as failed.
            _history.RecordRefused(file.Path, file.Length, file.LastWriteTimeUtc);
            return ItemResult.Skipped(file.Path, CleanupReasons.InUse, file.Length);
        }
        catch (UnauthorizedAccessException)
        {
            _history.RecordRefused(file.Path, file.Length, file.LastWriteTimeUtc);
            return ItemResult.Failed(file.Path, CleanupReasons.AccessDenied, file.Length);
        }
        catch (IOException ex)
        {
            _history.RecordRefused(file.Path, file.Length, file.LastWriteTimeUtc);
            return ItemResult.Failed(file.Path, ex.Message, file.Length);
        }
    }

    private void EmptyRecycleBin(CategoryScanResult scan, Results.OperationReport report)
    {
        // An empty bin is not emptied and adds no line to the report.
        if (scan.RecycleBinItems == 0) return;

        try
        {
            _recycleBin.Empty();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Report ex.Message, not a generic phrase: it carries Windows's own wording for what went wrong.
            report.Add(ItemResult.Failed("Recycle Bin", ex.Message, scan.RecycleBinBytes));
            return;
        }

        long itemsAfter, bytesAfter;
        try
        {
            (bytesAfter, itemsAfter) = _recycleBin.Query();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Zero bytes, because nothing could be measured after emptying.
            report.Add(ItemResult.Succeeded("Recycle Bin", 0)); // emptied, just could not re-measure.
            return;
        }

        // The bin may have grown since the scan: scanned 500 and 700 after gives 0, not -200.
        var bytesRemoved = Math.Max(0, scan.RecycleBinBytes - bytesAfter);
        report.Add(ItemResult.Succeeded("Recycle Bin", bytesRemoved));
        if (itemsAfter > 0)
        {
            // Whatever is left is reported as skipped, with its size.
            report.Add(ItemResult.Skipped("Recycle Bin", CleanupReasons.NotEmptied, bytesAfter));
        }
    }

    /// <summary>
    /// Tries to remove folders left empty by this cleanup, deepest first; a folder that still has content or cannot
    /// be removed is left. Only inside the scan's approved roots.
    /// </summary>
    private void RemoveEmptyFolders(CategoryScanResult scan)
    {
        // Every folder from a file's folder up through its root is a candidate. Duplicates are
        // merged case-insensitively, as Windows paths are. The longest path comes first, so a
        // child such as ...\A\B is tried before ...\A.
        var candidates = scan.Removable
            .Select(f => (folder: Path.GetDirectoryName(f.Path), root: f.LocationRoot))
            .Where(x => x.folder is not null && CleanupPaths.IsInside(x.folder!, x.root))
            .SelectMany(x => Ancestors(x.folder!, x.root).Select(folder => (folder, x.root)))
            .DistinctBy(x => x.folder, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(x => x.folder.Length);

        foreach (var (folder, root) in candidates)
        {
            // A folder that still holds files or cannot be removed is simply left.
            try { _fs.TryDeleteEmptyDirectory(folder, root); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
    }

    private static IEnumerable<string> Ancestors(string folder, string root)
    {
        var current = folder;
        while (current is not null && CleanupPaths.IsInside(current, root))
        {
            yield return current;
            current = Path.GetDirectoryName(current);
        }
    }
}
