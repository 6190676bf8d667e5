namespace MaintenanceMachine.Core.Feedback;

/// <summary>
/// Sends a piece of feedback.
/// </summary>
public interface IFeedbackSender
{
    /// <summary>
    /// Sends the message.
    /// </summary>
    Task<FeedbackSendResult> SendAsync(
        FeedbackMessage message,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The possible outcomes of sending a piece of feedback.
/// </summary>
public enum FeedbackSendOutcome
{
    /// <summary>
    /// Sent.
    /// </summary>
    Sent,

    /// <summary>
    /// Failed.
    /// </summary>
    Failed,

    /// <summary>
    /// The option to send is not switched on.
    /// </summary>
    NotSwitchedOn
}

/// <summary>
/// What became of a send, with a short technical note for the log (such as "HTTP 503").
/// </summary>
public sealed record FeedbackSendResult(FeedbackSendOutcome Outcome, string? Detail);
