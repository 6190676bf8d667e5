using System.Windows;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// The app's side of <see cref="InstallerCloseRequest"/>: listens for as long as the app is open and, when the
/// installer asks, closes the main window on the screen thread, which ends the app as the person closing it would.
/// </summary>
public sealed class InstallerCloseWatch : IDisposable
{
    /// <summary>
    /// The event lives as long as this listener holds it. BeginInvoke queues the close and returns,
    /// so the listener thread ends without waiting on the screen thread that later joins it in
    /// Dispose.
    /// </summary>
    private readonly InstallerCloseRequest.Listener _listener;

    /// <summary>Starts listening under this install's name; the request arrives on the listener's own thread.</summary>
    public InstallerCloseWatch(Window window) =>
        _listener = new InstallerCloseRequest.Listener(InstallerCloseRequest.ForThisApp,
            () => window.Dispatcher.BeginInvoke(window.Close));

    /// <summary>
    /// Called as the app exits: the named event goes with the listener, and its going is what the installer
    /// waits for before it carries on.
    /// </summary>
    public void Dispose() => _listener.Dispose();
}
