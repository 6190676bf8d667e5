namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// A <see cref="ICleanupFileSystem.DeleteFile(CleanupFile)"/>
/// refused because the path (or file) does not match the
/// <see cref="CleanupFile"/> the cleaner listed. Kept a distinct type so
/// callers can tell it apart from other I/O failures.
/// </summary>
/// <param name="reason">Why it was refused.</param>
public sealed class UnsafeToDeleteException(string reason) : IOException(reason)
{
    /// <summary>
    /// The reason, the same text carried as the exception message.
    /// </summary>
    public string Reason { get; } = reason;
}
