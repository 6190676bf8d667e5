namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// A single number from a health page, with where it was read from.
/// </summary>
public sealed record Reading(long Value, string Source);
