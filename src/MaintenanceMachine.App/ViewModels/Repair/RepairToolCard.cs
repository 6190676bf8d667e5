using System.Collections.Generic;

using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.App.ViewModels.Repair;

/// <summary>A card of "Windows repair": one tool, with its title, description, notes and its two buttons.</summary>
/// <param name="Tool">The tool the card stands for.</param>
/// <param name="Title">The card's title.</param>
/// <param name="Description">One line that describes it.</param>
/// <param name="OrderNote">The note on order, if it has one; otherwise <see langword="null"/>.</param>
/// <param name="CheckLabel">The check button's text, or <see langword="null"/>.</param>
/// <param name="RepairLabel">The repair button's text; <see langword="null"/> when there is no repair.</param>
public sealed record RepairToolCard(
    RepairTool Tool,
    string Title,
    string Description,
    string? OrderNote,
    string? CheckLabel,
    string? RepairLabel)
{

    /// <summary>True when the card has a repair button to show.</summary>
    public bool CanRepair => RepairLabel is not null;

    /// <summary>This tool's explanation.</summary>
    public IReadOnlyList<ExplanationSection> Explanation => RepairExplainer.For(Tool);

    /// <summary>The check button's command parameter.</summary>
    public string CheckParameter => $"{Tool}:check";

    /// <summary>The repair button's command parameter.</summary>
    public string RepairParameter => $"{Tool}:repair";
}
