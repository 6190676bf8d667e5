namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>Primary display adapter from WMI.</summary>
public sealed record GraphicsInfo(string? Name, string? DriverVersion, DateTimeOffset? DriverDate, long? MemoryBytes);
