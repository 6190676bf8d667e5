namespace MaintenanceMachine.App.Services;

/// <summary>
/// Builds the diagnostic report the user copies or sends to support.
/// </summary>
public interface ISupportReportSource
{
    /// <param name="includePersonal">Whether personal details are included in the report.</param>
    /// <returns>The report, or null when the PC could not be read.</returns>
    Task<string?> BuildAsync(bool includePersonal);
}
