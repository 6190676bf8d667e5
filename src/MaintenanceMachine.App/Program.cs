using System.Diagnostics;
using MaintenanceMachine.App.Services;
using Velopack;

namespace MaintenanceMachine.App;

/// <summary>
/// The entry point. Velopack's startup hook runs before anything of WPF: when its installer starts this program to
/// update or remove it, the hook does that work and exits, and without it an installed copy can't update.
/// </summary>
public static class Program
{
    /// <summary>
    /// How long the installer waits for a running copy to close: within the 15 seconds Velopack gives a hook.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(10);

    [STAThread]
    public static void Main()
    {
        // Update and uninstall both ask a running copy to close, because either one replaces or
        // removes its files.
        VelopackApp.Build()
            .OnBeforeUpdateFastCallback(_ => AskRunningCopyToClose())
            .OnBeforeUninstallFastCallback(_ => AskRunningCopyToClose())
            .Run();

        // The App is created only after the hook has run. InitializeComponent loads App.xaml's
        // resources before Run starts the message loop.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    /// <summary>
    /// The installer's side of <see cref="InstallerCloseRequest"/>: a copy still open from this folder is asked to
    /// close before its files are replaced or removed.
    /// </summary>
    private static void AskRunningCopyToClose() =>
        InstallerCloseRequest.AskToClose(InstallerCloseRequest.ForThisApp, CloseTimeout, line => Trace.WriteLine(line));
}
