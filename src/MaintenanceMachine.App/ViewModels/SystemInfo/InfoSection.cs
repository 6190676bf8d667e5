namespace MaintenanceMachine.App.ViewModels.SystemInfo;

/// <summary>One row of the Details page: a quiet label and its value, both ready to show.</summary>
/// <param name="Label">The row's label.</param>
/// <param name="Value">The row's value, already in words the user reads.</param>
public sealed record InfoRow(string Label, string Value);

/// <summary>
/// One section of the Details page: a headline, its rows, and an optional quiet note. A
/// section may carry a second list of technical readouts, shown only while the user has asked
/// to see them.
/// </summary>
/// <param name="Title">The section's headline.</param>
/// <param name="Rows">The section's rows, in reading order.</param>
/// <param name="Note">An optional quiet line beneath the rows.</param>
/// <param name="Technical">Optional readouts shown only after an explicit request.</param>
public sealed record InfoSection(
    string Title,
    IReadOnlyList<InfoRow> Rows,
    string? Note = null,
    IReadOnlyList<string>? Technical = null);
