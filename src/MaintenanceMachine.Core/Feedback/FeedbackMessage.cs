namespace MaintenanceMachine.Core.Feedback;

/// <summary>
/// One message to us, as it is sent and as it is copied when it can't be sent: the same
/// fields either way, so the customer never sends something other than what they saw.
/// </summary>
/// <param name="Email">Where to reply; null when the customer left it empty.</param>
/// <param name="Report">The PC report, only when the customer chose to include it.</param>
public sealed record FeedbackMessage(
    FeedbackKind Kind,
    string Message,
    string? Email,
    string AppVersion,
    string WindowsVersion,
    string? Report)
{
    /// <summary>Trims what was typed and turns an empty e-mail address into none.</summary>
    public static FeedbackMessage Create(
        FeedbackKind kind, string message, string? email, string appVersion, string windowsVersion, string? report) =>
        new(kind, message.Trim(), string.IsNullOrWhiteSpace(email) ? null : email.Trim(), appVersion, windowsVersion, report);
}
