using System.Windows;
using MaintenanceMachine.App.Views.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// The licence screen the gate shows before a fix. A seam, so the gate is tested without a window.
/// </summary>
public interface ILicenseScreen
{
    /// <summary>Shows the screen; ends only when the user has closed it, so the gate reads what they did there.</summary>
    Task ShowAsync();
}

/// <summary>
/// The licence page in a window of its own, modal over the app, so a fix waits while a key is entered.
/// </summary>
public sealed class LicenseScreen(IServiceProvider services) : ILicenseScreen
{
    public Task ShowAsync()
    {
        // Application.Current is read on the calling thread, and the window is built on the
        // dispatcher's thread, so ShowAsync may be called from any thread.
        var app = Application.Current;
        return app.Dispatcher.InvokeAsync(() =>
        {
            // WPF refuses an owner that has never been shown, so a hidden main window is not used,
            // and the licence window centres on the screen instead.
            var owner = app.MainWindow is { IsVisible: true } main ? main : null;
            var window = new Window
            {
                Title = "Maintenance Machine license",
                Content = services.GetRequiredService<LicensePage>(),
                Owner = owner,
                Width = 640,
                Height = 720,
                ShowInTaskbar = false,
                WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            };
            // ShowDialog returns only when the window is closed, and only then does the returned
            // task complete.
            window.ShowDialog();
            // The page is one instance; let go of it so the main window can show it again.
            window.Content = null;
        }).Task;
    }
}
