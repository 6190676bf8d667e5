using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;

using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.App.ViewModels.Network;

/// <summary>
/// One line on the Network checks screen. Unlike a ladder check it is not checked when the
/// screen opens - the whole point of that screen is that nothing is checked until it is asked
/// for - so it starts as WAITING.
/// </summary>
public sealed partial class NetworkCheckItem : ObservableObject
{
    public NetworkCheckItem(NetworkCheck check)
    {
        Check = check;
        // Starts with an empty list rather than null, so the details binding always has a list.
        Details = [];
    }

    public NetworkCheck Check { get; }

    /// <summary>
    /// Any check without a name of its own here is titled "Internet".
    /// </summary>
    public string Title => Check switch
    {
        NetworkCheck.Adapter => "Network adapter",
        NetworkCheck.Address => "Network address",
        NetworkCheck.Router => "Router",
        NetworkCheck.Dns => "Name lookups (DNS)",
        _ => "Internet",
    };

    public IReadOnlyList<ExplanationSection> Explanation => NetworkExplainer.For(Check);

    /// <summary>
    /// StatusText is computed, so it is announced whenever Status changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private CheckStatus _status;

    [ObservableProperty]
    private string? _summary;

    [ObservableProperty]
    private IReadOnlyList<string> _details;

    /// <summary>
    /// On this screen Warning reads "No answer". Values not listed read "Not checked".
    /// </summary>
    public string StatusText => Status switch
    {
        CheckStatus.Waiting => "Waiting",
        CheckStatus.Running => "Checking",
        CheckStatus.Passed => "OK",
        CheckStatus.Warning => "No answer",
        CheckStatus.Failed => "Problem",
        _ => "Not checked",
    };
}
