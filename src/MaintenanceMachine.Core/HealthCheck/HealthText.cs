namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// The words the check uses for its areas, kept in one place so the progress line and the page say the same thing.
/// </summary>
public static class HealthText
{
    /// <summary>The short name of an area, as in "Checking: Junk, Drive health".</summary>
    public static string AreaName(HealthArea area) => area switch
    {
        HealthArea.Junk => "Junk",
        HealthArea.Drives => "Drive health",
        HealthArea.Windows => "Windows files",
        HealthArea.Problems => "Problems",
        HealthArea.Network => "Network",
        HealthArea.Printers => "Printers",
        HealthArea.System => "This PC",
        _ => area.ToString(),
    };

    /// <summary>Where an area stands, in the words its row shows.</summary>
    public static string Status(AreaStatus status) => status switch
    {
        AreaStatus.Waiting => "Waiting",
        AreaStatus.Checking => "Checking…",
        AreaStatus.Good => "Good",
        AreaStatus.NeedsAttention => "Needs attention",
        AreaStatus.ActNow => "Act now",
        _ => "Couldn't check",
    };
}
