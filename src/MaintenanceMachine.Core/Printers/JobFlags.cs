namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// The state of a print job.
/// </summary>
[Flags]
public enum JobFlags
{
    /// <summary>Nothing set.</summary>
    None = 0,

    /// <summary>Paused.</summary>
    Paused = 1,

    /// <summary>In error.</summary>
    Error = 2,

    /// <summary>Being deleted.</summary>
    Deleting = 4,

    /// <summary>Spooling.</summary>
    Spooling = 8,

    /// <summary>Printing.</summary>
    Printing = 16,

    /// <summary>The printer is offline.</summary>
    Offline = 32,

    /// <summary>The printer is out of paper.</summary>
    PaperOut = 64,

    /// <summary>Printed.</summary>
    Printed = 128,

    /// <summary>Deleted.</summary>
    Deleted = 256,

    /// <summary>Blocked.</summary>
    Blocked = 512,

    /// <summary>The user has to do something.</summary>
    UserInterventionRequired = 1024,

    /// <summary>Restarting.</summary>
    Restart = 2048,

    /// <summary>Sent to the printer in full.</summary>
    Complete = 4096,

    /// <summary>Printed and kept in the queue, as "Keep printed documents" asks.</summary>
    Retained = 8192
}
