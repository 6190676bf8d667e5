using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.App.Controls;
using MaintenanceMachine.Core;
using MaintenanceMachine.App.Services;

namespace MaintenanceMachine.App.ViewModels.Printers;

public enum PrintersStage
{
    List,
    Checking,
    Results,
    Fixing,
}
