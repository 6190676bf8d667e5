namespace MaintenanceMachine.Core.Progress;

/// <summary>
/// Pure formatting for the "still working" status line, kept beside <see cref="ProgressTracker"/>.
/// </summary>
public static class HeartbeatText
{
    /// <summary>
    /// "Working — 4:03 elapsed" while the tool is talking; once the engine has been quiet past
    /// <see cref="ProgressTracker.QuietThreshold"/> the line carries the reassurance instead.
    /// </summary>
    public static string Format(TimeSpan elapsed, TimeSpan sinceLastActivity, bool isQuiet) =>
        isQuiet
            ? $"Still working — {FormatDuration(elapsed)} elapsed, last activity {FormatDuration(sinceLastActivity)} ago. Your PC has not frozen."
            : $"Working — {FormatDuration(elapsed)} elapsed";

    /// <summary>
    /// Below an hour minutes stay unpadded, so 243 s gives "4:03". From an hour on, whole
    /// TotalHours is used, so 26 h 5 min gives "26:05:00" rather than wrapping into days.
    /// </summary>
    public static string FormatDuration(TimeSpan span) => span.TotalHours >= 1
        ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
        : $"{span.Minutes}:{span.Seconds:00}";
}
