namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// What the cleaner needs from a file system entry, without loading the file.
/// </summary>
/// <param name="Path">Full path, including the name.</param>
/// <param name="IsDirectory">True for a directory; false for a file.</param>
/// <param name="Length">Size in bytes.</param>
/// <param name="LastWriteTimeUtc">Last write time, in UTC, exactly as given.</param>
/// <param name="IsReparsePoint">True if it is a link or junction.</param>
public sealed record FileSystemEntry(
    string Path,
    bool IsDirectory,
    long Length,
    DateTime LastWriteTimeUtc,
    bool IsReparsePoint);
