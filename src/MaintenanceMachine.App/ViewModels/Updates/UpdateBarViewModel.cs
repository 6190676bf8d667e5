using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MaintenanceMachine.App.ViewModels.Updates;

/// <summary>
/// The slim bar that appears from the top of a page once an update is staged: the update's
/// own words and two honest choices. <b>Restart now</b> is live only while no run or write
/// is in flight; <b>Later</b> dismisses the bar until the next launch (the update installs
/// when the app next closes). The bar owns no update logic.
/// </summary>
public sealed partial class UpdateBarViewModel : ObservableObject
{
    private readonly UpdateService _service;
    private readonly ILogger _logger;
    private readonly SynchronizationContext? _ui;
    private bool _later;

    /// <summary>Creates the bar from its service and the restart gate the shell drives.</summary>
    public UpdateBarViewModel(UpdateService service, UpdateRestartGate gate,
        ILogger<UpdateBarViewModel>? logger = null)
    {
        _service = service;
        _logger = logger ?? NullLogger<UpdateBarViewModel>.Instance;
        Gate = gate;
        // Build this on the UI thread. Anywhere else this is null, and status changes are shown on
        // whichever thread raises them.
        _ui = SynchronizationContext.Current; // the WPF dispatcher on the UI thread
        // The bar shows the current status before it subscribes, so a bar created after an update
        // was staged appears at once.
        Show(service.Status);
        service.StatusChanged += OnStatusChanged;
    }

    /// <summary>The shared restart gate; the shell refreshes it on a one-second timer.</summary>
    public UpdateRestartGate Gate { get; }

    [ObservableProperty]
    public partial bool IsShown { get; private set; }

    [ObservableProperty]
    public partial string Message { get; private set; } = string.Empty;

    [RelayCommand]
    private void Restart()
    {
        // The gate is asked again on the click instead of using the last tick, whose answer may be
        // up to a second old.
        Gate.Refresh();
        if (!Gate.CanRestart)
        {
            return;
        }
        _service.TryRestartNow(out _);
    }

    [RelayCommand]
    private void Later()
    {
        // Nothing in this class clears this flag. For this instance's life the bar stays hidden,
        // while Message keeps following the service.
        _later = true;
        _logger.LogInformation("Updates: Later; the update installs when the app closes");
        Show(_service.Status);
    }

    private void OnStatusChanged(UpdateStatus status)
    {
        // The service raises off the UI thread; the bar's words belong on it.
        if (_ui is null)
        {
            Show(status);
            return;
        }
        _ui.Post(_ => Show(status), null);
    }

    private void Show(UpdateStatus status)
    {
        // InstallFailed still counts as staged, so the bar and its Restart choice stay up with the
        // service's message.
        var staged = status.State is UpdateState.ReadyToRestart or UpdateState.InstallFailed;
        Message = staged ? status.Message : string.Empty;
        IsShown = staged && !_later;
    }
}

/// <summary>
/// The single restart gate shared by every surface (the bar and the Updates page): can the
/// update install right now, and if not, the line every surface shows. The gate asks a reader
/// of the names still working and is re-asked on a one-second timer.
/// </summary>
public sealed partial class UpdateRestartGate : ObservableObject
{
    /// <summary>One second keeps the reason and the buttons honest without burning anything.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(1);

    private readonly Func<IReadOnlyList<string>> _working;

    /// <summary>Creates the gate over a reader of the names still working right now.</summary>
    public UpdateRestartGate(Func<IReadOnlyList<string>> working)
    {
        _working = working;
    }

    [ObservableProperty]
    public partial bool CanRestart { get; private set; } = true;

    [ObservableProperty]
    public partial string BlockedReason { get; private set; } = string.Empty;

    /// <summary>Asks again; called on a timer so the lines and this gate never disagree.</summary>
    public void Refresh()
    {
        var working = _working();
        // Only an empty list allows a restart. FinishFirst is still asked when the list is empty,
        // so its wording for no names is what the surfaces show.
        CanRestart = working.Count == 0;
        BlockedReason = UpdateWording.FinishFirst(working);
    }
}
