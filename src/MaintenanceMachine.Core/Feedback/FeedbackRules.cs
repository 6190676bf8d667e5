using System.Globalization;
using System.Net.Mail;

namespace MaintenanceMachine.Core.Feedback;

/// <summary>
/// What a message must be before it is sent, checked before anything leaves the PC so the
/// customer sees what to change next to the box it concerns.
/// </summary>
public static class FeedbackRules
{
    /// <summary>The longest message, as the screen's counter shows it.</summary>
    public const int MaxMessageLength = 5000;

    /// <summary>The longest PC report sent with a message; a longer one is cut.</summary>
    public const int MaxReportLength = 50_000;

    /// <summary>The message is required; the e-mail address is optional but must be one.</summary>
    public static FeedbackProblems Check(string message, string email)
    {
        // Length is measured after trimming. Surrounding spaces don't count toward 5,000, and a
        // message of only spaces counts as empty.
        var text = message.Trim();
        string? messageProblem = text.Length == 0 ? "Write your message first."
            : text.Length > MaxMessageLength ? "Your message is longer than " + MaxMessageLength.ToString("N0", CultureInfo.InvariantCulture) + " characters. Shorten it a little."
            : null;

        // The address is trimmed just as FeedbackMessage.Create trims it, so the one checked is
        // the one sent.
        var address = email.Trim();
        // An empty address is allowed. A display-name form parses, but its Address differs from
        // the input, so IsEmail rejects it, as it does a host with no dot.
        string? emailProblem = address.Length > 0 && !IsEmail(address)
            ? "That e-mail address doesn't look right. Check it, or leave it empty."
            : null;

        return new FeedbackProblems(messageProblem, emailProblem);
    }

    /// <summary>An address mail can be sent to, as written: one address, with a domain that has a dot.</summary>
    public static bool IsEmail(string address) =>
        MailAddress.TryCreate(address, out var parsed) && parsed.Address == address && parsed.Host.Contains('.');

    /// <summary>The report as sent: whole when it fits, otherwise cut with a line saying so.</summary>
    public static string FitReport(string report) =>
        report.Length <= MaxReportLength
            ? report
            : report[..MaxReportLength] + Environment.NewLine + "(The rest of the report was left out to keep the message short.)";
}

/// <summary>What is wrong with each box of the form; null where nothing is.</summary>
public sealed record FeedbackProblems(string? Message, string? Email)
{
    public bool IsValid => Message is null && Email is null;
}
