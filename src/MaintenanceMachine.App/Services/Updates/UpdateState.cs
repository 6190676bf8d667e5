/*
 * States of the app update feature; Waiting, as the first member, is the default value.
 */
namespace MaintenanceMachine.App.Services.Updates;

public enum UpdateState
{
    /// <summary>Nothing has been checked yet.</summary>
    Waiting,
    NotInstalled,
    Checking,
    UpToDate,
    Downloading,
    ReadyToRestart,
    RenewNeeded,
    CheckFailed,
    DownloadFailed,
    InstallFailed,
}
