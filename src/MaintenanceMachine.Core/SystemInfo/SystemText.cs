using System.Linq;

namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// Turns PC facts into sentences. One set of words for every place that
/// talks about the PC — the screen, the insights, the report you send
/// away — so they can never disagree.
/// </summary>
public static class SystemText
{
    /// <summary>
    /// The words that stand for a fact we don't have. One word, everywhere,
    /// instead of "Unknown" in one place and a dash in another.
    /// </summary>
    public const string NotAvailable = "Not available";

    /// <summary>
    /// This is a binary gigabyte, 1,073,741,824 bytes.
    /// </summary>
    private const long Gigabyte = 1024L * 1024 * 1024;

    // ----- Windows -----

    public static string Windows(WindowsInfo w) =>
        string.Join(" ", new[] { w.Edition, w.Version }
            .Where(s => !string.IsNullOrWhiteSpace(s))) + " (build " + w.BuildText + ")";

    // ----- parts -----

    public static string Processor(ProcessorInfo? p) =>
        p is null ? NotAvailable :
        Clean(p.Name) + " · " + Formatting.Plural.Count(p.Cores, "core") +
        (p.Threads != p.Cores ? ", " + Formatting.Plural.Count(p.Threads, "thread") : string.Empty);

    public static string Memory(SystemSnapshot pc)
    {
        // The installed amount comes first; the usable amount is only a fallback, and its wording
        // says which one it is.
        string? amount = pc.InstalledMemoryBytes is { } installed
            ? SystemInsights.Gb(installed)
            : pc.UsableMemoryBytes is { } usable ? UsableGb(usable) + " usable by Windows" : null;
        if (amount is null) return NotAvailable;

        // The module breakdown is only given alongside the installed figure.
        string? modules = pc.InstalledMemoryBytes is not null ? Modules(MemoryLayout.For(pc.Memory)) : null;
        // The speed comes from the first module that reports one.
        int? speed = pc.Memory.Select(m => m.RunningMHz).FirstOrDefault(s => s is not null);

        return string.Join(" · ", new[] { amount, modules, speed is null ? null : speed + " MHz" }
            .Where(p => p is not null));
    }

    // "Memory: 32 GB used in 4 slots" tells you nothing about how it's
    // actually split. This does — and it has to tell the truth about
    // whether anything is soldered.
    private static string? Modules(MemoryLayout layout)
    {
        int soldered = layout.BuiltIn.Count;
        int sticks = layout.Sticks.Count;

        // Soldered memory with no sticks gets no size here either, since the amount before it
        // already has one. No modules at all adds nothing.
        return (soldered, sticks) switch
        {
            (0, 0) => null,
            (0, _) => Sticks(layout.Sticks),
            (_, 0) => "built into the board",
            _ => SystemInsights.Gb(layout.BuiltIn.Sum(m => m.Bytes)) + " built in + " + Sticks(layout.Sticks)
        };
    }

    private static string Sticks(IReadOnlyList<MemoryStick> sticks)
    {
        // Sorted largest first, so sticks of different sizes are listed as "2 sticks (16 GB + 8
        // GB)".
        var sizes = sticks.Select(m => m.Bytes).OrderByDescending(b => b).ToList();

        // A single stick gets no size, because the total printed in front of it already gives that
        // away.
        if (sizes.Count == 1) return "1 stick";

        // "2 sticks of 16 GB" is what everyone wants to see. Sticks that
        // aren't the same size have to be listed out.
        return sizes.Distinct().Count() == 1
            ? sizes.Count + " sticks of " + SystemInsights.Gb(sizes[0])
            : sizes.Count + " sticks (" + string.Join(" + ", sizes.Select(SystemInsights.Gb)) + ")";
    }

    /// <summary>
    /// How many places for memory the PC has, and how full they are — what's
    /// left to buy. Null when the firmware doesn't say: "0.0 GB of 0.0 GB free"
    /// is worse than saying nothing.
    /// </summary>
    public static string? MemorySlots(SystemSnapshot pc)
    {
        var layout = MemoryLayout.For(pc.Memory);

        // Soldered memory leaves no place to fit another stick at all.
        if (layout.BuiltIn.Count > 0
            || pc.MemorySlots?.Count is not { } total
            || total <= 0
            || total < layout.Sticks.Count)
            return null;

        // Reached only with no soldered memory and a slot count at least as large as the number of
        // sticks found, so it never reads "3 of 2 used".
        string text = $"{layout.Sticks.Count} of {total} used";

        // The upper limit is added only when the firmware reports a positive one.
        return pc.MemorySlots.MaxBytes is > 0 and var max ? text + " · up to " + SystemInsights.Gb(max) : text;
    }

    /// <summary>
    /// What the firmware sewed in — described, not priced: soldered memory
    /// can't be bought either.
    /// </summary>
    public static string? BuiltInMemory(MemoryLayout layout)
    {
        if (layout.BuiltIn.Count == 0) return null;

        // One module with no reported size makes the whole size "Not available", because a sum
        // that skipped it would understate what's soldered.
        string size = layout.BuiltIn.All(m => m.Bytes > 0)
            ? SystemInsights.Gb(layout.BuiltIn.Sum(m => m.Bytes))
            : NotAvailable;

        // Parts that come back null are left out of the line.
        return string.Join(" · ", new[]
        {
            size,
            MemoryLayout.TypeName(MemoryLayout.CommonNumber(layout.BuiltIn, m => m.SmbiosType)),
            MemoryLayout.CommonNumber(layout.BuiltIn, m => m.RunningMHz) is { } mhz ? $"{mhz} MHz" : null,
            MemoryLayout.Common(layout.BuiltIn, m => m.Maker)
        }.Where(p => p is not null));
    }

    /// <summary>
    /// The point that has to be true wherever memory is explained: memory
    /// built into the board can't be swapped. Null when nothing is built in.
    /// </summary>
    public static string? MemoryNote(MemoryLayout layout) =>
        (layout.BuiltIn.Count, layout.Sticks.Count) switch
        {
            (0, _) => null,
            (_, 0) => "Soldered memory can't be swapped or added to.",
            _ => "The memory built into the board can't be swapped. The sticks can."
        };

    /// <summary>
    /// One module, as the firmware described it — a diagnostic line, not a
    /// sentence. The slot is named because on the better laptops the first
    /// stick is soldered in. The kind of memory is given as the firmware's
    /// number, with its plain name beside it where it has one.
    /// </summary>
    public static string MemoryEntry(MemoryStick m)
    {
        // The firmware's type number is always shown; the plain name is added only when TypeName
        // knows it.
        string kind = m.SmbiosType is { } type
            ? $"SMBIOS type {type}" + (MemoryLayout.TypeName(type) is { } name ? " (" + name + ")" : string.Empty)
            : "SMBIOS type not reported";

        // An unreported speed is null, and a blank maker and part number join to an empty string;
        // the filter below drops both.
        string[] detail =
        {
            m.Bytes > 0 ? SystemInsights.Gb(m.Bytes) : "size not reported",
            kind,
            m.FormFactor is { } form ? $"form factor {form}" : "form factor not reported",
            m.RunningMHz is { } mhz ? $"{mhz} MHz" : null,
            string.Join(" ", new[] { m.Maker, m.PartNumber?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)))
        };

        // A module without a slot label still gets a line, and the bank is added only when it is
        // given.
        return (m.Slot ?? "No label") + (m.Bank is null ? string.Empty : " (" + m.Bank + ")") + ": "
               + string.Join(" · ", detail.Where(p => !string.IsNullOrEmpty(p)));
    }

    // When WMI reports less than what's installed, the hidden part belongs
    // to the firmware — not to the user's memory, and not to the "lost in
    // translation" check either.
    public static string MemoryTotal(SystemSnapshot pc) =>
        (pc.InstalledMemoryBytes, pc.UsableMemoryBytes) switch
        {
            ({ } installed, { } usable) when usable < installed =>
                SystemInsights.Gb(installed) + " installed · " + UsableGb(usable) + " usable by Windows (the rest is reserved by the PC's hardware)",
            ({ } installed, { } usable) => SystemInsights.Gb(installed) + " installed · " + UsableGb(usable) + " usable by Windows",
            ({ } installed, _) => SystemInsights.Gb(installed) + " installed",
            (_, { } usable) => UsableGb(usable) + " usable by Windows (how much is installed couldn't be read)",
            _ => NotAvailable
        };

    /// <summary>
    /// Under 1024 GB the usable amount keeps one decimal, so 17,000,000,000 bytes reads "15.8 GB"
    /// instead of a whole number that would hide the gap to what's installed. The invariant culture
    /// keeps the decimal mark a dot.
    /// </summary>
    private static string UsableGb(long bytes) =>
        bytes < 1024L * Gigabyte ? (bytes / (double)Gigabyte).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " GB"
                                 : SystemInsights.Gb(bytes);

    /// <summary>
    /// Graphics memory is added only when it is reported above zero.
    /// </summary>
    public static string Graphics(GraphicsInfo g) =>
        g.MemoryBytes is { } mem && mem > 0 ? g.Name + " · " + SystemInsights.Gb(mem) : g.Name;

    /// <summary>
    /// The label and its trailing space appear only when the drive has a label.
    /// </summary>
    public static string Volume(VolumeInfo v) =>
        $"{v.Letter} {(string.IsNullOrWhiteSpace(v.Label) ? string.Empty : v.Label + " ")}· " +
        SystemInsights.Gb(v.FreeBytes) + " free of " + SystemInsights.Gb(v.TotalBytes);

    /// <summary>
    /// One memory module — size, kind, speed, manufacturer and part number.
    /// </summary>
    public static string Stick(MemoryStick m)
    {
        // A size of zero reads "Not available" rather than showing a zero size.
        var parts = new List<string> { m.Bytes > 0 ? SystemInsights.Gb(m.Bytes) : NotAvailable };

        // What kind of memory it is — the part number almost never says.
        if (MemoryLayout.TypeName(m.SmbiosType) is { } kind)
            parts.Add(kind);

        // Where it's running against where it's meant to.
        if (m.RunningMHz is { } speed)
            parts.Add(m.RatedMHz is { } rated && rated != speed ? $"{speed} MHz (rated {rated} MHz)" : $"{speed} MHz");

        // A blank maker and part number join to an empty string, which the filter below removes.
        parts.Add(string.Join(" ", new[] { m.Maker, m.PartNumber?.Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s))));

        return string.Join(" · ", parts.Where(p => p.Length > 0));
    }

    public static string Date(DateTimeOffset? date) =>
        date?.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture) ?? NotAvailable;

    /// <summary>
    /// Null means the value couldn't be read, which is different from "off".
    /// </summary>
    public static string YesNo(bool? value, string yes = "On", string no = "Off") =>
        value is null ? NotAvailable : value.Value ? yes : no;

    // ----- encryption -----

    /// <summary>
    /// What encryption is called on this PC. "BitLocker" on a Pro or Enterprise
    /// PC, "Device encryption" on a Home one — which never says the word.
    /// </summary>
    public static string EncryptionName(WindowsInfo windows) =>
        windows.Edition.Contains("Home", StringComparison.OrdinalIgnoreCase)
            ? "Device encryption"
            : "BitLocker";

    public static string Encryption(BitLockerVolume volume)
    {
        // How far along it is, in every word that says "working".
        string progress = volume.EncryptedPercent is { } percent ? $" ({percent}% encrypted)" : string.Empty;

        // Only the in-progress states carry the percentage. Status 1 with protection unknown still
        // reads "Encrypted", and any status not listed here is described by the protection flag
        // alone.
        return volume.ConversionStatus switch
        {
            0 => "Not encrypted",
            1 => volume.Protected == false ? "Encrypted, protection paused" : "Encrypted",
            2 => "Encrypting" + progress,
            3 => "Decrypting" + progress,
            4 => "Encryption paused" + progress,
            5 => "Decryption paused" + progress,
            _ => volume.Protected is { } protect ? protect ? "Encrypted" : "Protection off" : NotAvailable
        };
    }

    /// <summary>
    /// How long the PC has been running — in days and hours, which is the only way
    /// someone thinks about it.
    /// </summary>
    public static string Uptime(DateTimeOffset? boot, DateTimeOffset now)
    {
        if (boot is null) return NotAvailable;

        var up = now - boot.Value;

        // A day or more shows days and hours, with the minutes dropped; less than a day shows
        // hours and minutes. Hours is the hour within the day, not the total, so 2 days 5 hours 40
        // minutes comes out as 2 days and 5 hours.
        return up.TotalDays >= 1
            ? Formatting.Plural.Count((int)up.TotalDays, "day") + ", " + Formatting.Plural.Count(up.Hours, "hour")
            : Formatting.Plural.Count(up.Hours, "hour") + ", " + Formatting.Plural.Count(up.Minutes, "minute");
    }

    /// <summary>TPM, as one line: "On (version 2.0)".</summary>
    public static string Tpm(SecurityInfo s) =>
        s.TpmPresent is not true
            ? s.TpmPresent is false ? "Not found" : NotAvailable
            : (s.TpmEnabled == false ? "Off" : "On") + (s.TpmVersion is { } v ? " (version " + v.Split(',')[0].Trim() + ")" : string.Empty);

    /// <summary>
    /// What Windows publishes as a device's name, made readable. The
    /// manufacturer buries the name in trademark marks ("Intel(R)
    /// UHD Graphics Family"), which is not what anyone reads out loud.
    /// </summary>
    public static string Clean(string name) =>
        string.Join(" ",
            name.Replace("(R)", string.Empty, StringComparison.Ordinal)
                .Replace("(TM)", string.Empty, StringComparison.Ordinal)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
