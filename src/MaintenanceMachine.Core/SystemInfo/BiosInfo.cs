namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>BIOS version and release date from SMBIOS.</summary>
public sealed record BiosInfo(string? Version, DateTimeOffset? ReleaseDate, string? SerialNumber);
