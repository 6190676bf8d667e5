using System.Text;

namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// The text to attach when you ask someone for help — or to clean a PC
/// up for someone else. Everything is at hand: the person helping doesn't
/// have to ask for access to anything, because the numbers are already in
/// the message.
/// </summary>
public static class SupportReport
{
    // What someone with nothing else has — the building blocks, in full.
    public static string Build(SystemSnapshot pc, IReadOnlyList<Insight> insights,
        IReadOnlyList<string> latestResults, DateTimeOffset now, bool includePersonal,
        string? license = null)
    {
        var text = new StringBuilder();

        text.AppendLine("Maintenance Machine: system report");
        // The month name follows the user's culture and the time is shown in the local time zone.
        text.AppendLine("Created " + now.ToLocalTime().ToString("d MMMM yyyy, HH:mm",
            System.Globalization.CultureInfo.CurrentCulture));
        text.AppendLine();

        text.AppendLine("SUMMARY");
        Line("PC", pc.Pc.DisplayName);
        Line("Windows", SystemText.Windows(pc.Windows));
        // Unlike the other rows, a missing license leaves the line out rather than printing "Not
        // available".
        if (license is not null) Line("License", license);
        Line("Processor", SystemText.Processor(pc.Processor));
        Line("Memory", SystemText.Memory(pc));

        foreach (var g in pc.Graphics)
            Line("Graphics", SystemText.Graphics(g) + (g.DriverVersion is { } version
                ? $" · driver {version} ({SystemText.Date(g.DriverDate)})" : string.Empty));

        foreach (var v in pc.Volumes)
            Line("Drive", SystemText.Volume(v) + (v.IsWindowsDrive ? " · Windows" : string.Empty));

        if (includePersonal)
        {
            Line("PC name", pc.Pc.ComputerName);
            Line("User", pc.UserName);
            // Falls back to the firmware's serial number when the PC record has none.
            Line("Serial number", pc.Pc.SerialNumber ?? pc.Bios.SerialNumber);
        }
        text.AppendLine();

        text.AppendLine("DETAILS");
        // What's built in is reported the same way wherever it appears:
        // free versus where it sits is what reads as a contradiction.
        var layout = MemoryLayout.For(pc.Memory);

        Line("Memory", SystemText.MemoryTotal(pc));
        if (SystemText.MemorySlots(pc) is { } slots) Line("Memory slots", slots);
        if (SystemText.BuiltInMemory(layout) is { } soldered) Line("Built-in memory", soldered);
        for (int n = 0; n < layout.Sticks.Count; n++)
            Line($"Memory stick {n + 1}", SystemText.Stick(layout.Sticks[n]));
        // The empty label indents the note under the memory rows instead of giving it a name of
        // its own.
        if (SystemText.MemoryNote(layout) is { } note) Line(string.Empty, note);

        // Same memory, described by the firmware — the kind of it that a
        // size and a speed cannot give. Slot shown because on the better
        // laptops the first stick is soldered and one line otherwise
        // claims all of it.
        foreach (var m in pc.Memory)
            Line("Memory entry", SystemText.MemoryEntry(m));

        // Blank maker or model parts are dropped; when both are blank the row reads "Not
        // available".
        Line("Motherboard", string.Join(" ", new[] { pc.Pc.BoardMaker, pc.Pc.BoardModel }
            .Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } board ? board : null);
        Line("BIOS", pc.Bios.Version is null ? null : pc.Bios.Version + " (" + SystemText.Date(pc.Bios.ReleaseDate) + ")");
        Line("TPM", SystemText.Tpm(pc.Security));
        Line("Secure Boot", SystemText.YesNo(pc.Security.SecureBoot, "On", "Off"));

        // What encryption gets called here. "BitLocker" — "(not encrypted)" is
        // a lie on a PC that can't turn it on.
        foreach (var vol in pc.Security.BitLocker)
            Line(SystemText.EncryptionName(pc.Windows), vol.Letter + " " + SystemText.Encryption(vol));
        Line("Activated", SystemText.YesNo(pc.Windows.Activated, "Yes", "No"));
        Line("Installed", SystemText.Date(pc.Windows.InstalledAt));
        Line("Running for", SystemText.Uptime(pc.Windows.LastBoot, now));
        text.AppendLine();

        text.AppendLine("WORTH KNOWING");
        if (insights.Count == 0) text.AppendLine("Nothing stands out.");
        foreach (var i in insights) text.AppendLine($"- {i.Title}: {i.Text}");

        // The heading only appears when there is something under it.
        if (latestResults.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("LATEST CHECKS");
            foreach (var r in latestResults) text.AppendLine($"- {r}");
        }

        // Tells the reader the personal rows were left out on purpose, not that they couldn't be
        // read.
        if (!includePersonal)
        {
            text.AppendLine();
            text.AppendLine("PC name, user name and serial numbers are left out.");
        }

        return text.ToString();

        // Every row pads its label to 16 characters so the values line up, and a missing value
        // prints as "Not available". A label of 16 characters or more runs straight into its
        // value.
        void Line(string label, string? value) => text.AppendLine($"{label,-16}{value ?? "Not available"}");
    }
}
