namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// One step of the printer check, in the order it is done.
/// </summary>
public enum PrinterCheck
{
    /// <summary>Is the print spooler running.</summary>
    Spooler,

    /// <summary>Is the printer itself ready.</summary>
    Printer,

    /// <summary>Can the printer be reached.</summary>
    Reachable,

    /// <summary>Is the queue moving.</summary>
    Queue
}
