using CommunityToolkit.Mvvm.ComponentModel;
using MaintenanceMachine.Core.Formatting;
using MaintenanceMachine.Core.HealthCheck;

namespace MaintenanceMachine.App.ViewModels.HealthCheck;

/// <summary>One area's row: waiting, then what it is looking at, then what it found.</summary>
public sealed partial class AreaRow(HealthArea area) : ObservableObject
{
    public HealthArea Area { get; } = area;

    public string Name { get; } = HealthText.AreaName(area);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial AreaStatus Status { get; private set; }

    public string StatusText => HealthText.Status(Status);

    /// <summary>What it is looking at while it checks; its headline once it has answered.</summary>
    [ObservableProperty]
    public partial string? Detail { get; private set; }

    /// <summary>What it found, with its rows and advice; null until it has answered.</summary>
    [ObservableProperty]
    public partial AreaResult? Result { get; private set; }

    /// <summary>
    /// Run before every check, so answers from the previous check never show as this one's.
    /// </summary>
    internal void Reset() => (Status, Detail, Result) = (AreaStatus.Waiting, null, null);

    /// <summary>
    /// Once a result is present, its headline replaces the narration.
    /// </summary>
    internal void Show(AreaUpdate update) => (Status, Detail, Result) = (update.Status, update.Result?.Headline ?? update.Detail, update.Result);

    internal void Show(AreaResult result) => (Status, Detail, Result) = (result.Status, result.Headline, result);
}

/// <summary>
/// A fix on the list, ticked or not. The junk fix also carries the choice to close the programs that hold part of the
/// junk back; the fix's title changes with it, since that is what the person agrees to.
/// </summary>
public sealed partial class FixRow : ObservableObject
{
    /// <summary>
    /// Fix is worked out from this offered fix on every read, so the open-programs choice can be
    /// switched back and forth.
    /// </summary>
    private readonly HealthFix _offered;

    public FixRow(HealthFix fix)
    {
        _offered = fix;
        // The tick starts where the area suggests; the person can change it.
        IsSelected = fix.SelectedByDefault;
    }

    /// <summary>The fix as it will run: the offered one, worded for the choice about open programs.</summary>
    public HealthFix Fix => _offered.Choose(CloseOpenPrograms);

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Fix depends on this choice, so the screen is told that Fix changed too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Fix))]
    public partial bool CloseOpenPrograms { get; set; }

    /// <summary>The tick that closes the programs holding junk back; null when no program is.</summary>
    public string? CloseOpenProgramsText => _offered.OpenPrograms is { } choice
        ? $"Also close {choice.Names} to clean up {ByteSize.Format(choice.BytesWaiting)} more"
        : null;
}
