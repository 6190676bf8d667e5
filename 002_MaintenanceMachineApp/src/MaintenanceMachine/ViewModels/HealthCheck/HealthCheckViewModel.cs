using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.ActionLog;
using MaintenanceMachine.Core.Logging;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Core.Reports;
using MaintenanceMachine.HealthCheck;
using MaintenanceMachine.Platform.Restart;

namespace MaintenanceMachine.App.ViewModels.HealthCheck;

public enum HealthStage
{
    Ready,
    Checking,
    Summary,
    Applying,
    Report,
}
