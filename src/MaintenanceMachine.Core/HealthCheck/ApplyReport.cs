namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// How one of the fixes the person picked ended, worded for the report they see afterwards.
/// </summary>
/// <param name="Fix">The fix that was run, or not run.</param>
/// <param name="Status">Whether it worked, was left alone or failed.</param>
/// <param name="Summary">What happened, in a sentence.</param>
public sealed record ApplyResult(HealthFix Fix, ApplyStatus Status, string Summary);

/// <summary>
/// Everything an apply did, and where the touched areas stand afterwards, so the page shows what really happened.
/// </summary>
/// <param name="Results">One per fix, in the order they ran.</param>
/// <param name="After">The touched areas, checked again once every fix had run.</param>
/// <param name="NeedsRestart">True when a fix, or the person, asked for a restart: it is asked for once, at the end.</param>
public sealed record ApplyReport(IReadOnlyList<ApplyResult> Results, IReadOnlyList<AreaResult> After, bool NeedsRestart);
