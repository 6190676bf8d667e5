namespace MaintenanceMachine.App.Services;

public interface IFileSaveService
{
    /// <returns>The saved path, or null if the user cancelled.</returns>
    string? SaveText(string suggestedName, string text);
}

/// <summary>
/// Asks where to save with the Windows save dialog, then writes the text there. A file that cannot be written is
/// said in a message box and counts as not saved, so no caller has to tell a failed write from a cancelled one.
/// </summary>
public sealed class FileSaveService : IFileSaveService
{
    /// <inheritdoc />
    public string? SaveText(string suggestedName, string text)
    {
        // DefaultExt adds .txt when the user types a name without an extension.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = suggestedName,
            DefaultExt = ".txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
        };
        // ShowDialog returns a nullable bool, and anything but true, including closing the dialog,
        // counts as cancelled.
        if (dialog.ShowDialog() != true)
            return null;

        try
        {
            File.WriteAllText(dialog.FileName, text);
            return dialog.FileName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a message. Any other exception reaches the caller.
            System.Windows.MessageBox.Show("The file couldn't be saved: " + e.Message, "Maintenance Machine");
            return null;
        }
    }
}
