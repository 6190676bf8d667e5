namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// One part of an explanation: a heading and its text.
/// </summary>
public sealed record ExplanationSection(string Heading, string Text);
