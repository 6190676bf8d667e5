using MaintenanceMachine.Core.HealthCheck;
using MaintenanceMachine.Core.Printers;
using MaintenanceMachine.Platform.Storage;

namespace MaintenanceMachine.Platform.Printers;

/// <summary>When each network printer last answered and when it went silent, for the Printers page and Check my PC.</summary>
public sealed class PrinterHistoryStore() : JsonStore<PrinterHistoryData>("printer-history.json");

/// <summary>The printers the person asked Check my PC to leave out.</summary>
public sealed class IgnoredPrintersStore() : JsonStore<IgnoredPrinters>("ignored-printers.json");
