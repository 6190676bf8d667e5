namespace MaintenanceMachine.Core.Formatting;

/// <summary>
/// A count with its noun: "1 problem", "1,234 problems".
/// </summary>
public static class Plural
{
    /// <param name="plural">The plural form, when adding "s" doesn't make it.</param>
    public static string Count(long count, string singular, string? plural = null) =>
        count == 1 ? "1 " + singular : $"{count:N0} {plural ?? singular + "s"}";
}
