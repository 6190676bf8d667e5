namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// How one step of a repair is getting on.
/// </summary>
public enum StepStatus
{
    /// <summary>Not started.</summary>
    Waiting,

    /// <summary>Running now.</summary>
    Running,

    /// <summary>Finished well.</summary>
    Succeeded,

    /// <summary>Finished, with something to look at.</summary>
    Attention,

    /// <summary>Failed.</summary>
    Failed,

    /// <summary>Skipped.</summary>
    Skipped,

    /// <summary>Cancelled.</summary>
    Cancelled,

    /// <summary>Waiting for a restart.</summary>
    WaitingForRestart
}
