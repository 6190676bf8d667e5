/*
 * Wraps printer checks and printer fixes as bindable items for the UI. A check item holds one
 * check's changing status, summary and detail lines, while a tool card presents one fix with its
 * title, description and explanation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.App.ViewModels.Printers;

public sealed partial class PrinterCheckItem : ObservableObject
{
    public PrinterCheckItem( PrinterCheck check )
    {
        Check = check;
        // Details starts as an empty list rather than null until a result is assigned.
        Details = Array.Empty<string>();
    }

    public PrinterCheck Check { get; }

    /// <summary>
    /// Any check other than the three named ones shows as "Print queue".
    /// </summary>
    public string Title => Check switch
    {
        PrinterCheck.Spooler => "Print Spooler",
        PrinterCheck.Printer => "Printer status",
        PrinterCheck.Reachable => "Printer answers",
        _ => "Print queue",
    };
    public IReadOnlyList<ExplanationSection> Explanation => PrinterExplainer.For( Check );
    /// <summary>
    /// Setting Status also raises a change for StatusText, which has no setter and would otherwise
    /// not refresh in bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor( nameof( StatusText ) )]
    public partial CheckStatus Status { get; set; }
    [ObservableProperty] public partial string Summary { get; set; }
    [ObservableProperty] public partial IReadOnlyList<string> Details { get; set; }

    /// <summary>
    /// Any status not listed, falls back to "Not checked".
    /// </summary>
    public string StatusText => Status switch
    {
        CheckStatus.Waiting => "Waiting",
        CheckStatus.Running => "Checking",
        CheckStatus.Passed => "OK",
        CheckStatus.Warning => "Unsure",
        CheckStatus.Failed => "Problem",
        _ => "Not checked",
    };
}

public sealed class PrinterToolCard( PrinterFix fix, string description )
{
    public PrinterFix Fix { get; } = fix;
    public string Title => PrinterFixPlanner.Title( Fix );
    public string Description { get; } = description;
    /// <summary>
    /// The fix's enum member name as text, for use where a string parameter is bound.
    /// </summary>
    public string Parameter => Fix.ToString();
    public IReadOnlyList<ExplanationSection> Explanation => PrinterExplainer.For( Fix );
}
