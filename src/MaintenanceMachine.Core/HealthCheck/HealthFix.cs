namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// One suggested maintenance step. The plain-language wording here becomes the fix list and, for an
/// apply run, the logbook — the same words on the screen, in the export, and in the logbook.
/// </summary>
public sealed record HealthFix(HealthArea Area, HealthFixKind Kind, string Title, string Why,
    string WhatChanges, string Undo, string Duration, bool SelectedByDefault = true,
    string? Target = null, OpenProgramsChoice? OpenPrograms = null, bool CloseOpenPrograms = false)
{
    /// <summary>A copy with the same fix's wording switched to match the person's choice about open programs.</summary>
    public HealthFix Choose(bool closeOpenPrograms)
    {
        // A fix with no open-programs choice has nothing to switch, so it comes back unchanged.
        if (OpenPrograms is not { } choice)
            return this;
        // Only CloseOpenPrograms and Title change; Why, WhatChanges and Undo keep the same wording
        // whichever way the person chooses.
        return this with
        {
            CloseOpenPrograms = closeOpenPrograms,
            Title = closeOpenPrograms ? choice.CloseTitle : choice.KeepTitle,
        };
    }
}
