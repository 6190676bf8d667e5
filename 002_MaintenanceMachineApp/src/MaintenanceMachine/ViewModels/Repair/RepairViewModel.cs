using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Logging;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Core.Reports;
using MaintenanceMachine.Licensing.Restart;
using MaintenanceMachine.Platform.Restart;
using MaintenanceMachine.Processes;
using MaintenanceMachine.Repair;

namespace MaintenanceMachine.App.ViewModels.Repair;

public enum RepairStage
{
    Ready,
    Preparing,
    Issues,
    Running,
    Done,
}
