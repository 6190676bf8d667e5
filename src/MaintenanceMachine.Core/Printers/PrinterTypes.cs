namespace MaintenanceMachine.Core.Printers;

/// <param name="LowSupplies">True when the printer is running low on supplies.</param>
public sealed record PrinterInfo(
    string Name,
    string DriverName,
    string PortName,
    string? HostAddress,
    PrinterKind Kind,
    bool IsDefault,
    PrinterState State,
    bool LowSupplies = false);
