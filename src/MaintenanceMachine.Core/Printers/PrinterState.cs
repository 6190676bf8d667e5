namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// What a printer reports about itself.
/// </summary>
public enum PrinterState
{
    /// <summary>Ready.</summary>
    Ready,

    /// <summary>Printing.</summary>
    Printing,

    /// <summary>Paused.</summary>
    Paused,

    /// <summary>Offline.</summary>
    Offline,

    /// <summary>A paper jam.</summary>
    PaperJam,

    /// <summary>Out of paper.</summary>
    PaperOut,

    /// <summary>Out of toner or ink.</summary>
    TonerOut,

    /// <summary>A door is open.</summary>
    DoorOpen,

    /// <summary>Something the user has to see to.</summary>
    NeedsAttention,

    /// <summary>In error.</summary>
    Error,

    /// <summary>Not known.</summary>
    Unknown
}
