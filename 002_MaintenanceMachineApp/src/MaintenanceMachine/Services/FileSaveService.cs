namespace MaintenanceMachine.App.Services;

public interface IFileSaveService
{
    /// <returns>The saved path, or null if the user cancelled.</returns>
    string? SaveText(string suggestedName, string text);
}
