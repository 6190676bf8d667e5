namespace MaintenanceMachine.App.Services;

/// <summary>
/// Builds the diagnostic report the user copies or sends to support.
/// </summary>
public interface ISupportReportSource
{
    /// <param name="includePersonal">Whether personal details are included in the report.</param>
    Task<string> BuildAsync(bool includePersonal);
}
