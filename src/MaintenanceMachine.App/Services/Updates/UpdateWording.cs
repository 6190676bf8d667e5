namespace MaintenanceMachine.App.Services.Updates;

/// <summary>
/// The sentences the updates page and the bar say for each state, in one place: a restart
/// refusal should explain why rather than silently not doing anything, and the quiet bar
/// should say the same thing the page does, not two versions that drift.
/// </summary>
public static class UpdateWording
{
    /// <summary>
    /// The ellipses in these strings are single characters.
    /// </summary>
    public const string NotInstalled = "Updates are available in the installed version.";
    public const string Checking = "Checking for updates…";
    public const string CheckFailed = "Couldn't check for updates. You can try again later.";
    public const string CheckButton = "Check for updates";
    public const string RenewButton = "Renew updates";
    public const string RestartButton = "Restart now";
    public const string LaterButton = "Later";

    public static string Waiting(string current) => $"You're on version {current}.";
    public static string UpToDate(string current) => $"You're on the latest version {current}.";
    public static string Downloading(string version) => $"Downloading version {version}…";
    public static string DownloadFailed(string version) => $"Couldn't download version {version}. You can try again later.";
    public static string Ready(string version) => $"Version {version} is ready. Restart Maintenance Machine to update.";
    public static string InstallFailed(string version) => $"Couldn't start the update to version {version}. You can try again later.";

    /// <summary>
    /// The date uses the current culture's short date format.
    /// </summary>
    public static string RenewNeeded(string version, DateOnly ended) =>
        $"Version {version} is available. Your free updates ended on {ended.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}. Renew updates to get it.";

    /// <summary>
    /// "Finish or stop X first", or the same with every name but the last comma-separated and the
    /// last as " and X" when more than one tool is going.
    /// </summary>
    public static string FinishFirst(IReadOnlyList<string> working) => working.Count switch
    {
        0 => string.Empty,
        1 => $"Finish or stop {working[0]} first.",
        _ => $"Finish or stop {string.Join(", ", working.Take(working.Count - 1))} and {working[^1]} first."
    };
}
