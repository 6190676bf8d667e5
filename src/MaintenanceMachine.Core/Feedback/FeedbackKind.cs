namespace MaintenanceMachine.Core.Feedback;

/// <summary>
/// What a piece of feedback is about.
/// </summary>
public enum FeedbackKind
{
    /// <summary>
    /// A question.
    /// </summary>
    Question,

    /// <summary>
    /// A problem.
    /// </summary>
    Problem,

    /// <summary>
    /// An idea.
    /// </summary>
    Idea
}
