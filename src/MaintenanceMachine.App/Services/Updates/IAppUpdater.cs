namespace MaintenanceMachine.App.Services.Updates;

public interface IAppUpdater
{
    /// <summary>False when the app is not an installed copy — nothing to update.</summary>
    bool IsInstalled { get; }

    /// <summary>The version as displayed.</summary>
    string CurrentVersion { get; }

    /// <summary>
    /// The result may be null; callers must handle that before calling DownloadAsync or
    /// InstallAfterExit, which take non-null.
    /// </summary>
    Task<FoundUpdate?> CheckAsync(CancellationToken cancellationToken);

    Task DownloadAsync(FoundUpdate update, Action<int> percent, CancellationToken cancellationToken);

    /// <summary>
    /// Applies the downloaded update when the app exits.
    /// </summary>
    void InstallAfterExit(FoundUpdate update, bool restart);
}
