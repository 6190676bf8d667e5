namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Creates a Windows restore point.
/// </summary>
public interface IRestorePoint
{
    /// <summary>
    /// Creates one with this description - or skips, or fails.
    /// </summary>
    /// <returns>
    /// The result, and the system's message when there is one (null when there is none).
    /// </returns>
    Task<(RestorePointResult Result, string? Message)> CreateAsync(string description, CancellationToken cancellationToken);
}
