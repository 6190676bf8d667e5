namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// A kind of problem, and what it means to a user.
/// </summary>
public enum ProblemKind
{
    /// <summary>
    /// Windows stopped because of a serious error.
    /// </summary>
    BlueScreen,

    /// <summary>
    /// The computer restarted on its own.
    /// </summary>
    UnexpectedRestart,

    /// <summary>
    /// Problems reading or writing the drive.
    /// </summary>
    DriveErrors,

    /// <summary>
    /// Problems with permissions or the drive's own records.
    /// </summary>
    FileSystemErrors,

    /// <summary>
    /// Hardware error.
    /// </summary>
    HardwareErrors,

    /// <summary>
    /// Windows updates failed.
    /// </summary>
    UpdateFailures,

    /// <summary>
    /// Updates that are waiting to finish.
    /// </summary>
    StoreUpdatesWaiting,

    /// <summary>
    /// Programs closed unexpectedly.
    /// </summary>
    AppCrashes,

    /// <summary>
    /// Programs that stopped responding.
    /// </summary>
    AppHangs,

    /// <summary>
    /// The graphics driver was reset.
    /// </summary>
    GraphicsResets,

    /// <summary>
    /// The memory test found errors.
    /// </summary>
    MemoryTestErrors,

    /// <summary>
    /// A core Windows service failed and was restarted.
    /// </summary>
    ServiceRestarting
}
