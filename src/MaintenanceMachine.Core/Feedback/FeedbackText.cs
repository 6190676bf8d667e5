using System.Text;

namespace MaintenanceMachine.Core.Feedback;

/// <summary>
/// The words around a piece of feedback: its heading, its name on the wire, and the text to
/// copy into an e-mail when sending from the app isn't possible.
/// </summary>
public static class FeedbackText
{
    /// <summary>The heading for the kind of feedback being written.</summary>
    public static string Label(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Question => "Ask a question",
        FeedbackKind.Problem => "Report a problem",
        _ => "Suggest an idea",
    };

    /// <summary>The kind as the website's validator expects it: "question", "problem" or "idea".</summary>
    public static string WireName(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Question => "question",
        FeedbackKind.Problem => "problem",
        _ => "idea",
    };

    /// <summary>
    /// The message ready to paste into an e-mail, with everything the website would have
    /// received: the kind, the message, the reply address, the versions and the PC report.
    /// </summary>
    public static string ForCopy(FeedbackMessage message)
    {
        // Label treats any kind other than Question or Problem as an idea, matching WireName, so
        // the copy and the wire agree.
        var text = new StringBuilder()
            .AppendLine("Maintenance Machine: " + Label(message.Kind))
            .AppendLine()
            .AppendLine(message.Message)
            .AppendLine();
        // The reply line appears only when there is an address; Create has already turned a blank
        // one into null.
        if (message.Email is not null)
            text.AppendLine("Reply to: " + message.Email);
        text.AppendLine("App version: " + message.AppVersion)
            .AppendLine("Windows: " + message.WindowsVersion);
        // The report is copied exactly as the message holds it; no cutting happens here.
        if (message.Report is not null)
            text.AppendLine()
                .AppendLine("PC report")
                .AppendLine(message.Report);
        return text.ToString();
    }
}
