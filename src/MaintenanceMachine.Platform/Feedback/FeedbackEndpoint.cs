namespace MaintenanceMachine.Platform.Feedback;

/// <summary>
/// The one address the client talks to. One place, so a change of host is one edit rather than
/// a hunt through views and services.
/// </summary>
public static class FeedbackEndpoint
{
    /// <summary>
    /// The website's feedback address.
    /// </summary>
    public const string Website = "https://feedback-site.example/api/feedback";

    /// <summary>
    /// The endpoint in use. None is active, so a sender built on it reports offline.
    /// </summary>
    public static Uri? Active => null;
}
