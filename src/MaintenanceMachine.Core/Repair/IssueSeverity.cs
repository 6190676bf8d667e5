namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// How serious a repair finding is.
/// </summary>
public enum IssueSeverity
{
    /// <summary>Worth knowing.</summary>
    Note,

    /// <summary>Worth acting on.</summary>
    Warning
}
