namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// What an area says after running one fix. The runner files it as done, skipped or failed.
/// </summary>
/// <param name="Succeeded">The fix did what it set out to do.</param>
/// <param name="Summary">What happened, in a sentence.</param>
/// <param name="NeedsRestart">The change only takes full effect after a restart.</param>
/// <param name="Skipped">
/// Nothing was done, and that is no failure: another repair was already running, or everything left was held
/// by programs the person chose to keep open.
/// </param>
public sealed record HealthFixOutcome(bool Succeeded, string Summary, bool NeedsRestart, bool Skipped);
