using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core.Logging;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.App.Controls;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.ActionLog;
using MaintenanceMachine.Printing;
using MaintenanceMachine.Core.Reports;
using MaintenanceMachine.Core.Reports.Artifacts;
using MaintenanceMachine.App.Services;

namespace MaintenanceMachine.App.ViewModels.Printers;

public enum PrintersStage
{
    List,
    Checking,
    Results,
    Fixing,
}
