namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// What one pass of the check runs with, handed to every area so each can size its time limit and its work to it.
/// </summary>
/// <param name="Deep">
/// True when the person ticked "Also check Windows files": the Windows area then runs the system's own checks,
/// which take minutes rather than seconds.
/// </param>
public sealed record HealthContext(bool Deep);
