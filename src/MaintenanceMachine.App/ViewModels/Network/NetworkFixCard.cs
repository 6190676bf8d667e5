using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;

using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.App.ViewModels.Network;

/// <summary>
/// One change offered on the Network fixes screen.
/// </summary>
public sealed partial class NetworkFixCard : ObservableObject
{
    /// <summary>
    /// Null means the fix is offered. Any text blocks the card and is the reason shown on it.
    /// </summary>
    [ObservableProperty]
    private string? _blockedReason;

    public NetworkFixCard(NetworkFix fix, string description)
    {
        Fix = fix;
        Description = description;
    }

    public NetworkFix Fix { get; }

    public string Title => NetworkFixPlanner.Title(Fix);

    public string Description { get; }

    /// <summary>
    /// The fix's name, the command parameter of its "Run this fix" button.
    /// </summary>
    public string Parameter => Fix.ToString();

    public IReadOnlyList<ExplanationSection> Explanation => NetworkExplainer.For(Fix);

    public bool IsBlocked => BlockedReason is not null;

    /// <summary>
    /// IsBlocked is computed from BlockedReason, so its change has to be raised by hand here.
    /// </summary>
    partial void OnBlockedReasonChanged(string? value)
    {
        OnPropertyChanged(nameof(IsBlocked));
    }
}
