using System.Net;

namespace MaintenanceMachine.Core.Printers;

/// <summary>Decides what kind of printer something is from its name, driver and port.</summary>
public static class PrinterClassifier
{
    /// <summary>
    /// Virtual printer ports.
    /// </summary>
    static readonly string[] VirtualPorts =
        ["PORTPROMPT:", "nul:", "FILE:", "SHRFAX:", "XPSPort:", "OneNote"];

    /// <summary>
    /// Matched as substrings of the lower-cased driver name, so every entry must be lower case.
    /// </summary>
    static readonly string[] VirtualDrivers =
        ["pdf", "xps", "onenote", "fax", "send to", "document writer", "snagit", "image writer"];

    public static PrinterKind Classify(string name, string driverName, string portName, string? hostAddress)
    {
        var driver = driverName.ToLowerInvariant();
        var lowerName = name.ToLowerInvariant();

        // A port with a backslash that doesn't start with two is a local path, so it counts as
        // virtual. A port starting with two is a share and is left for the network test below. A
        // name containing "fax" is virtual whatever its port.
        if (VirtualPorts.Any(p => portName.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ||
            (portName.Contains('\\') && !portName.StartsWith("\\\\", StringComparison.Ordinal)) ||
            lowerName.Contains("fax", StringComparison.Ordinal))
            return PrinterKind.Virtual;

        // The IP_ test stands apart from HostFromPort, so an IP_ port whose remainder isn't an
        // address still counts as network.
        if (hostAddress is not null || IsWsdPort(portName) || IsSharedPort(portName)
            || portName.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) || HostFromPort(portName) is not null)
            return PrinterKind.Network;

        if (portName.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ||
            portName.StartsWith("DOT4", StringComparison.OrdinalIgnoreCase))
            return PrinterKind.Usb;

        // Only now the driver's name: vendors ship drivers named "… XPS" or "… PDF" for real printers on a
        // network or USB port, so the port decides first.
        if (VirtualDrivers.Any(driver.Contains))
            return PrinterKind.Virtual;

        // Anything else, such as LPT or COM ports, falls through to Local.
        return PrinterKind.Local;
    }

    public static bool IsWsdPort(string portName) =>
        portName.StartsWith("WSD", StringComparison.OrdinalIgnoreCase);

    public static bool IsSharedPort(string portName) => portName.StartsWith("\\\\", StringComparison.Ordinal);

    /// <summary>
    /// The printer address in a port name, such as 192.168.1.50 from IP_192.168.1.50 or
    /// http://192.168.1.50/IPP/print.
    /// </summary>
    public static string? HostFromPort(string portName)
    {
        if (portName.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            portName.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            portName.StartsWith("ipp://", StringComparison.OrdinalIgnoreCase) ||
            portName.StartsWith("ipps://", StringComparison.OrdinalIgnoreCase))
        {
            // A URL with no host returns nothing here and falls through to the tests below.
            if (Uri.TryCreate(portName, UriKind.Absolute, out var url) && url.Host.Length > 0)
                return url.Host;
        }

        if (portName.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) &&
            IPAddress.TryParse(portName[3..], out var address))
            return address.ToString();

        // A Standard TCP/IP port named after the bare address, or a second port to it ("IP_192.168.1.50_1").
        var bare = portName.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ? portName[3..].Split('_')[0] : portName;
        if (IPAddress.TryParse(bare, out var named) && (bare.Count(c => c == '.') == 3 || bare.Contains(':')))
            return named.ToString();

        return null;
    }

    /// <summary>
    /// True for a network printer whose address Windows doesn't know; WSD printers often hide it.
    /// </summary>
    public static bool AddressHidden(PrinterInfo printer) =>
        printer.Kind == PrinterKind.Network && printer.HostAddress is null;

    /// <summary>Plain language for the printer's reported state.</summary>
    public static string StateText(PrinterState state) => state switch
    {
        PrinterState.Ready => "Ready",
        PrinterState.Printing => "Printing",
        PrinterState.Paused => "Paused",
        PrinterState.Offline => "Offline",
        PrinterState.PaperJam => "Paper jam",
        PrinterState.PaperOut => "Out of paper",
        PrinterState.TonerOut => "Out of ink or toner",
        PrinterState.DoorOpen => "A door or cover is open",
        PrinterState.NeedsAttention => "Needs attention",
        PrinterState.Error => "Error",
        _ => "Unknown"
    };

    /// <summary>
    /// Offline, Error and Paused are left out; the diagnosis gives each of them its own verdict.
    /// </summary>
    public static bool IsHardwareProblem(PrinterState state) => state is
        PrinterState.PaperJam or PrinterState.PaperOut or PrinterState.TonerOut or
        PrinterState.DoorOpen or PrinterState.NeedsAttention;
}
