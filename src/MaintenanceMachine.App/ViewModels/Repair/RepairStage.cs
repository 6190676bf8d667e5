/*
 * Five stages of the repair page; Ready, the first member, is the default value of the enum.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.App.ViewModels.Repair;

public enum RepairStage
{
    Ready,
    Preparing,
    Issues,
    Running,
    Done,
}
