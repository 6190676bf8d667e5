namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// What the print spooler is doing.
/// </summary>
public enum SpoolerState
{
    /// <summary>Running.</summary>
    Running,

    /// <summary>Stopped.</summary>
    Stopped,

    /// <summary>Starting.</summary>
    Starting,

    /// <summary>Stopping.</summary>
    Stopping,

    /// <summary>Not installed.</summary>
    Missing
}
