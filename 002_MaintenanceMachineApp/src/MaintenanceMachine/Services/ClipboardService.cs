using System.Windows;

namespace MaintenanceMachine.App.Services;

public interface IClipboardService
{
    bool SetText(string text);
}
