namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// What one pass of the check runs with, handed to every area so each can size its time limit and its work to it.
/// </summary>
/// <param name="Deep">
/// True when the person ticked "Also check Windows files": the Windows area then runs the system's own checks,
/// which take minutes rather than seconds.
/// </param>
/// <param name="Recheck">
/// True when an area is looked at again within the same run (after its fixes, or after a printer was ignored or
/// removed): what it sees then is shown, but not counted again in the history kept between runs.
/// </param>
public sealed record HealthContext(bool Deep, bool Recheck = false);
