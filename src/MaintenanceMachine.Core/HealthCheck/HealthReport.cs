namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// Everything one check found, kept whole so the fix list, the export and a later apply all work from the same answer.
/// </summary>
/// <param name="CheckedAt">When the check finished.</param>
/// <param name="Deep">Whether Windows' own files were checked too.</param>
/// <param name="Areas">One result per area, in area order.</param>
public sealed record HealthReport(DateTimeOffset CheckedAt, bool Deep, IReadOnlyList<AreaResult> Areas);

/// <summary>
/// A change to one area while the check runs, so its row can move from waiting to checking to its verdict
/// without waiting for the slowest area.
/// </summary>
/// <param name="Area">The area that changed.</param>
/// <param name="Status">Where it stands now.</param>
/// <param name="Detail">What it is looking at, while it is still checking; otherwise null.</param>
/// <param name="Result">Its finished result, once there is one; otherwise null.</param>
public sealed record AreaUpdate(HealthArea Area, AreaStatus Status, string? Detail, AreaResult? Result);
