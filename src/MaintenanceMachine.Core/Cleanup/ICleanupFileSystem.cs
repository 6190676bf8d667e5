namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// The file operations cleanup needs, as a seam.
/// </summary>
/// <remarks>
/// <para>
/// Everything that decides something goes through this, so it can be tested
/// without touching the disk.
/// </para>
/// </remarks>
public interface ICleanupFileSystem
{
    /// <summary>
    /// True if the directory exists.
    /// </summary>
    bool DirectoryExists(string path);

    /// <summary>
    /// True if the directory is a link or junction.
    /// </summary>
    bool IsReparsePoint(string directory);

    /// <summary>
    /// The entries directly inside a directory.
    /// </summary>
    IReadOnlyList<FileSystemEntry> GetEntries(string directory);

    /// <summary>
    /// A single file, or null if it is not there.
    /// </summary>
    FileSystemEntry? GetFile(string path);

    /// <summary>
    /// Whether a file can be deleted right now, and if not, why.
    /// </summary>
    DeleteCheck CheckDelete(string path);

    /// <summary>
    /// Deletes a file.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Takes the selected <see cref="CleanupFile"/><b>, not a path</b>: the entry
    /// the cleaner listed. A file that no longer matches it is refused with an
    /// <see cref="UnsafeToDeleteException"/>.
    /// </para>
    /// </remarks>
    void DeleteFile(CleanupFile file);

    /// <summary>
    /// Removes a directory <i>only if it is empty</i>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="approvedRoot"/> restricts this method to one directory
    /// tree. Returns true if the directory was removed.
    /// </para>
    /// </remarks>
    bool TryDeleteEmptyDirectory(string path, string approvedRoot);
}
