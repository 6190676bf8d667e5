using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.Support;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Licensing;
using MaintenanceMachine.Licensing.Support;

namespace MaintenanceMachine.App.ViewModels.Feedback;

public enum FeedbackStep { Choose, Write, Working, Sent, CouldNotSend, NotSwitchedOn }
