using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services.Updates;

namespace MaintenanceMachine.App.ViewModels.Updates;

/// <summary>
/// The Updates page's model: one button, one line, one bar, the restart that is ready, and
/// the plain-language Renew row when the licence goes completely out of date. It shows the
/// service's words and never changes them; the service owns state, this page owns buttons.
/// </summary>
public sealed partial class UpdatesViewModel : ObservableObject
{
    private readonly UpdateService _service;
    private readonly SynchronizationContext? _ui;

    /// <summary>Creates the page's model from its service and the shared restart gate.</summary>
    public UpdatesViewModel(UpdateService service, UpdateRestartGate gate)
    {
        _service = service;
        Gate = gate;
        // Build this on the UI thread. Otherwise this is null, and OnStatusChanged changes
        // observable state on the raising thread.
        _ui = SynchronizationContext.Current; // the WPF dispatcher on the UI thread
        Show(service.Status);
        service.StatusChanged += OnStatusChanged;
    }

    /// <summary>The shared restart gate; the shell refreshes it on a one-second timer.</summary>
    public UpdateRestartGate Gate { get; }

    /// <summary>Raised when the customer asks to renew; the shell decides where that leads.</summary>
    public event EventHandler? RenewRequested
    {
        // ShowRenew depends on whether a handler is attached, so every add or remove raises its
        // change.
        add { _renewRequested += value; OnPropertyChanged(nameof(ShowRenew)); }
        remove { _renewRequested -= value; OnPropertyChanged(nameof(ShowRenew)); }
    }
    private EventHandler? _renewRequested;

    // ---------------------------------------------------------------- Observable state

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckCommand)),
        NotifyPropertyChangedFor(nameof(IsWorking), nameof(ShowProgress), nameof(ShowCheck),
            nameof(ShowRenew), nameof(ShowRestart))]
    public partial UpdateState State { get; private set; }

    [ObservableProperty]
    public partial string Message { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial int Percent { get; private set; }

    /// <summary>Looking or carrying: the word and the bar belong.</summary>
    public bool IsWorking => State is UpdateState.Checking or UpdateState.Downloading;

    /// <summary>The bar shows only while something is actually moving bytes.</summary>
    public bool ShowProgress => State is UpdateState.Downloading;

    /// <summary>The button serves every state except these: an app that is not installed has
    /// nothing to check, and an installed update offers Restart instead.</summary>
    public bool ShowCheck => State is not (UpdateState.NotInstalled or UpdateState.ReadyToRestart
        or UpdateState.InstallFailed);

    /// <summary>Only a licence that is palpably lapsed reaches this state, and only when the
    /// shell supplied somewhere to send them.</summary>
    public bool ShowRenew => State is UpdateState.RenewNeeded && _renewRequested is not null;

    /// <summary>An update is staged; the one-click seam is open to ask.</summary>
    public bool ShowRestart => State is UpdateState.ReadyToRestart or UpdateState.InstallFailed;

    /// <summary>
    /// This follows IsWorking. State's NotifyCanExecuteChangedFor re-queries CheckCommand on every
    /// state change, so Check is disabled while checking or downloading.
    /// </summary>
    private bool CanCheck => !IsWorking;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private Task CheckAsync() => _service.CheckNowAsync();

    [RelayCommand]
    private void Renew() => _renewRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Restart()
    {
        // Asking again on the click means a run that started since the last tick still blocks the
        // restart.
        Gate.Refresh();
        if (!Gate.CanRestart)
        {
            return;
        }
        // The out value is discarded. The page reflects the service only through Show, which runs
        // at construction and on StatusChanged.
        _service.TryRestartNow(out _);
    }

    private void OnStatusChanged(UpdateStatus status)
    {
        // The service raises off the UI thread; observable state belongs on the dispatcher.
        if (_ui is null)
        {
            Show(status);
            return;
        }
        _ui.Post(_ => Show(status), null);
    }

    private void Show(UpdateStatus status)
    {
        State = status.State;
        Message = status.Message;
        // Percent is copied in every state but is only shown while State is Downloading.
        Percent = status.Percent;
    }
}
