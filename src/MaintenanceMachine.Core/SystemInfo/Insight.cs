namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// What stands out about a PC and what has to be done about it.
///
/// Three things in one place because they always travel together: a finding comes
/// with the label it sorts under, the sentence it says, and what to do — and none
/// of the three is worth having without the other two.
/// </summary>
public sealed record Insight(InsightKind Kind, string Title, string Text, string Evidence, InsightAction Action = InsightAction.None);
