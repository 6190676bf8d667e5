using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.App.ViewModels.HealthCheck;

public enum HealthStage
{
    Ready,
    Checking,
    Summary,
    Applying,
    Report,
}
