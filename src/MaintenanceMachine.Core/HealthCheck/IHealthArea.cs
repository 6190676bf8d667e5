using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// One area of the computer, checked and fixed on its own.
/// </summary>
public interface IHealthArea
{
    /// <summary>
    /// Which area this is.
    /// </summary>
    HealthArea Area { get; }

    /// <summary>
    /// How long the whole area is allowed to take.
    /// </summary>
    TimeSpan Timeout(HealthContext context);

    /// <summary>
    /// Checks it and says what it found.
    /// </summary>
    /// <param name="context">What the check runs with.</param>
    /// <param name="detail">Where it reports what it is looking at.</param>
    /// <param name="cancellationToken">Stops it.</param>
    /// <returns>What it found.</returns>
    Task<AreaResult> CheckAsync(
        HealthContext context,
        IProgress<string>? detail,
        CancellationToken cancellationToken);

    /// <summary>
    /// Fixes what the user agreed to.
    /// </summary>
    /// <param name="fix">The fix to apply.</param>
    /// <param name="progress">Where it reports how far it has got.</param>
    /// <param name="cancellationToken">Stops it.</param>
    /// <returns>How the fix ended.</returns>
    Task<HealthFixOutcome> ApplyAsync(
        HealthFix fix,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);
}
