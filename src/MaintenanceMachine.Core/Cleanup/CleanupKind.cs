namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// Where a cleaned amount goes.
/// </summary>
public enum CleanupKind
{
    /// <summary>
    /// An ordinary file or folder.
    /// </summary>
    Files,

    /// <summary>
    /// The recycle bin.
    /// </summary>
    RecycleBin
}
