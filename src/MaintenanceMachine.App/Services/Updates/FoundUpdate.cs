namespace MaintenanceMachine.App.Services.Updates;

/// <summary>
/// A newer version the feed offers, in our words rather than Velopack's: the version as shown, and the release
/// notes, which carry the day the release was made (<see cref="ReleaseDate"/>).
/// </summary>
public sealed record FoundUpdate(string Version, string? Notes);
