/*
 * Five stages of the cleanup page; Ready, the first member, is the default value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.App.ViewModels.Cleanup;

public enum CleanupStage
{
    Ready,
    Scanning,
    Review,
    Cleaning,
    Done,
}
