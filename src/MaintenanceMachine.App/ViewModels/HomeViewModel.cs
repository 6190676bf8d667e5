using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.HealthCheck;
using MaintenanceMachine.App.ViewModels.Licensing;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.App.Views.Pages;
using WindowsVersionInfo = MaintenanceMachine.Platform.SystemInfo.WindowsVersion;

namespace MaintenanceMachine.App.ViewModels;

/// <summary>Home page model: identifying information and navigation shortcuts into the tools.</summary>
public sealed partial class HomeViewModel : ObservableObject
{
    /// <summary>The Windows file repair tool.</summary>
    public WindowsRepairViewModel? Repair { get; }

    /// <summary>The PC status check.</summary>
    public HealthCheckViewModel? Health { get; }

    private readonly AppNavigator _navigator;
    private readonly ILicenseService? _license;

    public HomeViewModel(AppNavigator navigator, WindowsRepairViewModel? repair = null,
        HealthCheckViewModel? health = null, ILicenseService? license = null)
    {
        _navigator = navigator;
        _license = license;
        if (license is not null)
        {
            // Raised on the licence's background thread; the line belongs on the screen's.
            var ui = SynchronizationContext.Current;
            // The context is captured at construction on the screen's thread, and each change is
            // posted back to it. With no context, the refresh runs on whatever thread raised the
            // event.
            license.Changed += (_, _) => { if (ui is null) RefreshLicense(); else ui.Post(_ => RefreshLicense(), null); };
            // Fills the line at once instead of waiting for the first change.
            RefreshLicense();
        }
        Repair = repair;
        Health = health;
        // Read once; the home page never refreshes it.
        WindowsVersion = WindowsVersionInfo.Read().ToString();
        IsElevated = global::MaintenanceMachine.Platform.Security.Elevation.IsElevated;
        ElevationStatus = IsElevated
            ? "Running as administrator"
            : "Not running as administrator — most repairs will be unavailable";
    }

    public string WindowsVersion { get; }
    public bool IsElevated { get; }
    public string ElevationStatus { get; }

    /// <summary>Plain-language license line for the home page.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLicenseLine))]
    public partial string? LicenseLine { get; private set; }

    [ObservableProperty]
    public partial string? LicenseLink { get; private set; }

    /// <summary>True when there is a license line worth showing.</summary>
    public bool HasLicenseLine => LicenseLine is not null;

    /// <summary>
    /// Refreshes the license line from the cached status. No network call: this runs on construction
    /// and whenever the license service raises its changed event.
    /// </summary>
    public void RefreshLicense()
    {
        var status = _license?.Status;
        // With no status yet, the previous line stays as it was.
        if (status is null) return;
        // A trial with one day or less left, zero and below included, reads "ends today". Licensed
        // and Grace show no line, so HasLicenseLine is false. Every other state gets the
        // free-checks line.
        var (line, link) = status.State switch
        {
            RaldaVio.LicenseState.Trial =>
                (status.DaysLeft <= 1 ? "Trial: ends today" : $"Trial: {status.DaysLeft} days left", "Buy"),
            RaldaVio.LicenseState.Licensed or RaldaVio.LicenseState.Grace =>
                ((string?)null, (string?)null),
            _ => ("Checks are free. Fixes need a license.", "Get a license"),
        };
        LicenseLine = line;
        LicenseLink = link;
    }

    [RelayCommand]
    private void OpenLicense() => _navigator.Navigate(typeof(LicensePage));

    /// <summary>Navigates to a tool page by key.</summary>
    [RelayCommand]
    private void Open(string page) => _navigator.Navigate(page switch
    {
        "cleanup" => typeof(CleanupPage),
        "drive" => typeof(DriveHealthPage),
        "repair" => typeof(WindowsRepairPage),
        "network" => typeof(NetworkPage),
        "printers" => typeof(PrintersPage),
        "system" => typeof(SystemInfoPage),
        _ => typeof(HomePage),
    });
}
