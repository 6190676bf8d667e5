namespace MaintenanceMachine.App.Services.Updates;

/// <summary>
/// Where updating stands, whole: the state, the version running, the version found, the end of the free updates
/// when they don't cover it, and how much of the download has come down.
/// </summary>
public sealed record UpdateStatus(UpdateState State, string CurrentVersion, string? Version = null, DateOnly? Until = null, int Percent = 0)
{
    /// <summary>
    /// The sentence for this state, from <see cref="UpdateWording"/>, so the updates page and the bar say the same.
    /// A renewal is only asked for with the date the free updates ended (<see cref="ReleaseDate.IsCovered"/>).
    /// </summary>
    public string Message => State switch
    {
        UpdateState.NotInstalled => UpdateWording.NotInstalled,
        UpdateState.Checking => UpdateWording.Checking,
        UpdateState.UpToDate => UpdateWording.UpToDate(CurrentVersion),
        UpdateState.Downloading => UpdateWording.Downloading(Found),
        UpdateState.ReadyToRestart => UpdateWording.Ready(Found),
        UpdateState.RenewNeeded when Until is { } ended => UpdateWording.RenewNeeded(Found, ended),
        UpdateState.CheckFailed => UpdateWording.CheckFailed,
        UpdateState.DownloadFailed => UpdateWording.DownloadFailed(Found),
        UpdateState.InstallFailed => UpdateWording.InstallFailed(Found),
        _ => UpdateWording.Waiting(CurrentVersion),
    };

    /// <summary>
    /// A missing version becomes an empty string, so the wording methods never get null. A
    /// RenewNeeded status without Until falls through to the waiting sentence.
    /// </summary>
    private string Found => Version ?? string.Empty;
}
