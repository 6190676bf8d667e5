using CommunityToolkit.Mvvm.ComponentModel;
using MaintenanceMachine.Cleanup;
using MaintenanceMachine.Core.Logging;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Processes;

namespace MaintenanceMachine.App.ViewModels.Cleanup;

public enum CleanupStage
{
    Ready,
    Scanning,
    Review,
    Cleaning,
    Done,
}
