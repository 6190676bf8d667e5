namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// How a printer is connected.
/// </summary>
public enum PrinterKind
{
    /// <summary>Over the network.</summary>
    Network,

    /// <summary>Over USB.</summary>
    Usb,

    /// <summary>Another local port.</summary>
    Local,

    /// <summary>Not a real printer, such as printing to a file.</summary>
    Virtual
}
