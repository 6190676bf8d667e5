using System;
using System.Linq;

namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// What the computer is called — the maker, the model, and the serial number that identifies
/// this one particular machine.
/// </summary>
public sealed record PcInfo(
    /// <summary>The manufacturer of the system as a whole — "Dell Inc.", "LENOVO", "Micro-Star International Co., Ltd.".</summary>
    string Maker,
    /// <summary>The model name, straight from the BIOS — often the same label printed on the case.</summary>
    string Model,
    /// <summary>Who made the motherboard. On a custom-built PC this is where the real brand lives (Gigabyte, ASUS, MSI).</summary>
    string BoardMaker,
    /// <summary>The motherboard's own model number.</summary>
    string BoardModel,
    /// <summary>The network/computer name Windows knows the PC by.</summary>
    string ComputerName,
    /// <summary>
    /// The manufacturer's serial number for this particular unit — what you quote when buying a
    /// replacement part, calling warranty, or registering the machine anywhere.
    /// </summary>
    string? SerialNumber)
{
    /// <summary>
    /// The name to put in a sentence — works for a branded PC and for a box someone built from
    /// parts, which is the case this app is mostly used on.
    /// <para>
    /// A branded machine reports its model on the system (Model = "Latitude 7420"); the maker alone
    /// would read as "Dell", which says less than it looks like it does. When the system model is
    /// unset (custom-built machines often report nothing) the motherboard is the only honest answer
    /// — "Custom-built PC (Gigabyte B760M DS3H AX)" — because calling it a Gigabyte would be making
    /// something up. Never returns the placeholder strings firmware fills in ("To be filled by
    /// O.E.M." and friends), which would be technically true and useless.
    /// </para>
    /// </summary>
    public string DisplayName
    {
        get
        {
            // Placeholder values are treated as unset from here on, so they never reach the
            // returned name.
            var model = IsPlaceholder(Model) ? null : Model;
            var maker = IsPlaceholder(Maker) ? null : Maker;

            // A real model always wins. The maker is only added in front, and only when the model
            // doesn't already start with it.
            if (model is not null)
            {
                // Some firmware puts the maker inside the model ("Dell Inc." + "Latitude 7420").
                return maker is not null && !model.StartsWith(maker, System.StringComparison.OrdinalIgnoreCase)
                    ? $"{maker} {model}"
                    : model;
            }

            // Placeholder board parts are dropped one by one. A maker of "Gigabyte" with a model
            // of "Default string" gives "Custom-built PC (Gigabyte)". If both are placeholders,
            // the result is "Not available".
            var board = string.Join(" ", new[] { BoardMaker, BoardModel }.Where(s => !IsPlaceholder(s)));
            return board.Length > 0 ? $"Custom-built PC ({board})" : "Not available";
        }
    }

    // Firmware fills unknown fields with placeholders rather than leaving them empty.
    public static bool IsPlaceholder(string value) => string.IsNullOrWhiteSpace(value) || Placeholders.Contains(value.Trim().ToLowerInvariant());

    /// <summary>
    /// Entries must stay lower-case and trimmed, because values are trimmed and lower-cased before
    /// they are looked up here.
    /// </summary>
    private static readonly string[] Placeholders =
    [
        "system product name", "system manufacturer", "to be filled by o.e.m.", "default string", "not applicable", "none", "o.e.m.",
    ];
}
