namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// The memory modules split into what is soldered to the board and the sticks that can be
/// swapped, so every place that describes memory tells the same truth about what can be changed.
/// </summary>
public sealed record MemoryLayout(IReadOnlyList<MemoryStick> BuiltIn, IReadOnlyList<MemoryStick> Sticks)
{
    // WMI's form factor codes for modules that plug in: Proprietary card, SIMM, DIMM, RIMM,
    // SODIMM, SRIMM. 0 (unknown) and 1 (other) say nothing either way.
    private static readonly int[] PluggedIn = { 6, 7, 8, 11, 12, 13 };

    // SMBIOS memory types that only come soldered: LPDDR to LPDDR4, and LPDDR5.
    private static readonly int[] SolderedTypes = { 27, 28, 29, 30, 35 };

    public bool IsEmpty => BuiltIn.Count == 0 && Sticks.Count == 0;

    /// <summary>
    /// A module counts as built in when its type only comes soldered, or when the firmware
    /// gives it a chip form factor rather than a module's. Without either it is taken as a stick.
    /// </summary>
    public static MemoryLayout For(IReadOnlyList<MemoryStick> memory)
    {
        // A soldered-only type decides first; otherwise any form factor above 1 that is outside
        // the plug-in list means built in. Null, 0 and 1 fall to a stick, as does type 26 with
        // form factor 8.
        bool IsBuiltIn(MemoryStick m) =>
            (m.SmbiosType is { } type && SolderedTypes.Contains(type))
            || (m.FormFactor is > 1 && !PluggedIn.Contains(m.FormFactor.Value));

        // The two lists split the input with nothing lost or doubled, each keeping the input's
        // order.
        return new MemoryLayout(memory.Where(IsBuiltIn).ToList(), memory.Where(m => !IsBuiltIn(m)).ToList());
    }

    /// <summary>The plain name of an SMBIOS memory type (type 17 coding), or null for one without.</summary>
    public static string? TypeName(int? smbiosType) => smbiosType switch
    {
        18 => "DDR",
        19 => "DDR2",
        20 => "DDR2 FB-DIMM",
        24 => "DDR3",
        26 => "DDR4",
        27 => "LPDDR",
        28 => "LPDDR2",
        29 => "LPDDR3",
        30 => "LPDDR4",
        34 => "DDR5",
        35 => "LPDDR5",
        _ => null,
    };

    /// <summary>The number every module reports alike, or null when any differs or is missing.</summary>
    public static int? CommonNumber(IReadOnlyList<MemoryStick> modules, Func<MemoryStick, int?> value) =>
        modules.Count > 0 && value(modules[0]) is { } first && modules.All(m => value(m) == first) ? first : null;

    /// <summary>The text every module reports alike, or null when any differs or is missing.</summary>
    public static string? Common(IReadOnlyList<MemoryStick> modules, Func<MemoryStick, string?> value)
    {
        var first = modules.Count > 0 ? value(modules[0])?.Trim() : null;
        // Compared trimmed and ignoring case; the first module's trimmed text is returned. A blank
        // first value gives null even if the others agree.
        return !string.IsNullOrEmpty(first)
               && modules.All(m => string.Equals(value(m)?.Trim(), first, StringComparison.OrdinalIgnoreCase))
            ? first
            : null;
    }
}
