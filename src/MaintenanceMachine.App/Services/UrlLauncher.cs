namespace MaintenanceMachine.App.Services;

public interface IUrlOpener
{
    void Open(string url);
}

/// <summary>
/// Opens a web address the way Windows opens any link: the shell hands it to the person's default browser.
/// </summary>
public sealed class UrlLauncher : IUrlOpener
{
    /// <summary>
    /// Shell execute lets a URL start. The returned process, possibly null, is disposed at once.
    /// </summary>
    public void Open(string url) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
