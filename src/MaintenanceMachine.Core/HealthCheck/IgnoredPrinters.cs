namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// The printers the person asked the check to leave out, kept between runs. A list, so it can be added to and
/// written back as it is.
/// </summary>
/// <param name="Names">The printers' names.</param>
public sealed record IgnoredPrinters(List<string> Names);
