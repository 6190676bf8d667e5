using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;

namespace MaintenanceMachine.App.ViewModels.Printers;

/// <summary>
/// A history store that remembers nothing. Loading always gives nothing back, and saving
/// or clearing never writes anywhere, so opening the screen never creates a file.
/// </summary>
internal sealed class NoHistory : IStateStore<PrinterHistoryData>
{
    /// <summary>
    /// Returns null rather than an empty PrinterHistoryData; the return type is nullable, so
    /// callers must already handle that case.
    /// </summary>
    public PrinterHistoryData? Load() => null;

    public void Save(PrinterHistoryData value)
    {
        // deliberately nothing - see the type summary
    }

    public void Clear()
    {
        // deliberately nothing - see the type summary
    }
}
