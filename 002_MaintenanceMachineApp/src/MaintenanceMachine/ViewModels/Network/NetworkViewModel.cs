using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.App.ViewModels.Network;

public enum NetworkStage
{
    Ready,
    Checking,
    Results,
    Fixing,
}
