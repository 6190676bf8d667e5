using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Logging;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Network;
using MaintenanceMachine.Platform.Restart;

namespace MaintenanceMachine.App.ViewModels.Network;

public enum NetworkStage
{
    Ready,
    Checking,
    Results,
    Fixing,
}
