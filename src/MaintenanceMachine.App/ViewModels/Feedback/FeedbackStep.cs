/*
 * Six steps of the feedback page, declared in one enum; Choose, listed first, is the default
 * value.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.App.ViewModels.Feedback;

public enum FeedbackStep { Choose, Write, Working, Sent, CouldNotSend, NotSwitchedOn }
