using Velopack;

namespace MaintenanceMachine.App.Services.Updates;

/// <summary>
/// Velopack wearing our names: "no update" is <c>null</c>, the version is a plain string, and the
/// found update stays inside this class (the check goes to it when asked to download or install,
/// since Velopack wants its own type back).
/// </summary>
public sealed class VelopackAppUpdater : IAppUpdater
{
    private readonly Lazy<UpdateManager> _manager;
    private UpdateInfo? _found;

    public VelopackAppUpdater(string feed)
    {
        // Lazy, so no manager is built until something first asks about installs, checks or
        // downloads.
        _manager = new Lazy<UpdateManager>(() => new UpdateManager(feed));
    }

    public bool IsInstalled => _manager.Value.IsInstalled;

    /// <summary>
    /// The version Velopack reports for the installed copy once the manager is in use. Before
    /// that, or if it can't say, the assembly's own version: something has to fill the updates
    /// page's current-version line.
    /// </summary>
    public string CurrentVersion
    {
        get
        {
            // IsValueCreated avoids building the manager just to read a version. Before the first
            // check this gives the assembly version.
            var installed = _manager.IsValueCreated ? _manager.Value.CurrentVersion : null;
            return installed?.ToString() ?? typeof(VelopackAppUpdater).Assembly.GetName().Version?.ToString(3) ?? "unknown";
        }
    }

    public async Task<FoundUpdate?> CheckAsync(CancellationToken cancellationToken)
    {
        // WaitAsync only abandons the wait on cancellation. The check itself is not given the
        // token.
        var info = await _manager.Value.CheckForUpdatesAsync().WaitAsync(cancellationToken);
        // Replaced on every check, including with null. Downloading or installing an update from
        // an earlier check then throws in Found.
        _found = info;
        return info is null ? null : new FoundUpdate(info.TargetFullRelease.Version.ToString(), info.TargetFullRelease.NotesMarkdown);
    }

    public Task DownloadAsync(FoundUpdate update, Action<int> percent, CancellationToken cancellationToken) =>
        _manager.Value.DownloadUpdatesAsync(Found(update), percent, cancellationToken);

    public void InstallAfterExit(FoundUpdate update, bool restart) =>
        _manager.Value.WaitExitThenApplyUpdates(Found(update).TargetFullRelease, !restart, restart, null);

    /// <summary>
    /// Matched by version string against the last check only.
    /// </summary>
    private UpdateInfo Found(FoundUpdate update) =>
        _found is not null && _found.TargetFullRelease.Version.ToString() == update.Version
            ? _found
            : throw new InvalidOperationException($"Version {update.Version} wasn't found by the last check");
}
