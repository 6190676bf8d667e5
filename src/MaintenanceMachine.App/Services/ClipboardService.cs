using System.Windows;

namespace MaintenanceMachine.App.Services;

public interface IClipboardService
{
    bool SetText(string text);
}

/// <summary>
/// The Windows clipboard. Another program can hold it open for a moment (clipboard managers, remote desktop),
/// so a copy is tried a few times before it is reported as failed.
/// </summary>
public sealed class ClipboardService : IClipboardService
{
    /// <returns>True once the text is on the clipboard; false when it stayed busy.</returns>
    public bool SetText(string text)
    {
        // At most five attempts, 100 ms apart. Attempts one to four sleep, about 400 ms in all,
        // and a fifth failure returns false. The calling thread blocks for the whole time.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException) when (attempt < 5)
            {
                Thread.Sleep(100);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                return false;
            }
        }
    }
}
