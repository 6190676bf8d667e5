/*
 * Turns each network check and each network fix into a short list of titled, plain-English
 * sections for a screen that explains a step. Both lookups are switch expressions over an enum,
 * with no state and no calls elsewhere, so they can be called in any order. Each section is built
 * from two strings, a heading and its text, and the sections come back in the order they are
 * written. A new list is built on every call.
 */
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Core.Network;

/// <summary>
/// Holds only text. A new check or fix needs its own arm here. Without one, the value falls to the
/// discard arm and silently shows the Internet or ResetStack explanation instead of an error.
/// </summary>
public static class NetworkExplainer
{
    /// <summary>
    /// The discard arm stands for Internet, so any other value without its own arm gets the text
    /// about the connection test page and sign-in pages. That includes a value added later or an
    /// undefined number cast to the enum. For example, Dns gives three sections in order: what it
    /// checks, how it works, then why it matters.
    /// </summary>
    public static IReadOnlyList<ExplanationSection> For(NetworkCheck check) => check switch
    {
        NetworkCheck.Adapter =>
        [
            new("What it checks", "Finds the part of your PC that connects to the network, the Ethernet port or the Wi-Fi, and whether it's switched on and connected."),
            new("Good to know", "VPNs and virtual adapters (for example from virtual machine software) are ignored here, so the check looks at the connection your PC really uses."),
        ],
        NetworkCheck.Address =>
        [
            new("What it checks", "Every device on your network needs an address, a bit like a house number. Your router hands them out."),
            new("If it fails", "The PC never got an address from the router, so nothing can reach it. Asking the router for a new address usually fixes this."),
        ],
        NetworkCheck.Router =>
        [
            new("What it checks", "Whether your router, the box that connects your home to the internet, answers the PC."),
            new("Good to know", "Some routers are set to ignore these checks. When that happens, the later steps decide whether anything is actually wrong."),
        ],
        NetworkCheck.Dns =>
        [
            new("What it checks", "DNS is the internet's phone book: it turns names like microsoft.com into the numeric addresses computers use."),
            new("How it works", "The PC looks up Microsoft's connection test name with your DNS servers. If they don't answer, it asks a public DNS server once, to tell \"your DNS is broken\" apart from \"there's no internet\"."),
            new("Why it matters", "When DNS fails, websites won't load even though the internet itself is there."),
        ],
        _ => // Internet
        [
            new("What it checks", "Loads Microsoft's small connection test page, the same one Windows uses for the network icon by the clock."),
            new("Sign-in pages", "If a different page answers, the network is asking you to sign in first, which is common on hotel, café and guest Wi-Fi."),
        ],
    };

    /// <summary>
    /// The discard arm stands for ResetStack. A fix without its own arm is therefore shown the
    /// stack-reset text, including the restart and restore-point notes, which would mislead for a
    /// quick fix. Every other listed fix maps to two sections, and ResetStack alone has three,
    /// ending with "Is it safe?".
    /// </summary>
    public static IReadOnlyList<ExplanationSection> For(NetworkFix fix) => fix switch
    {
        NetworkFix.EnableAdapter =>
        [
            new("What it does", "Switches your network adapter back on in Windows."),
            new("Is it safe?", "Yes. It's the same as turning it on in Settings."),
        ],
        NetworkFix.FlushDns =>
        [
            new("What it does", "Clears the PC's memory of recent name lookups, so it asks fresh instead of using old answers that may be wrong."),
            new("Is it safe?", "Yes. Nothing is lost; the PC simply looks names up again."),
        ],
        NetworkFix.RenewIp =>
        [
            new("What it does", "Hands back the PC's network address and asks the router for a new one."),
            new("Good to know", "The connection drops for a few seconds while this happens."),
        ],
        NetworkFix.RestartAdapter =>
        [
            new("What it does", "Turns the network adapter off and on again, which clears problems a simple renew can't."),
            new("Is it safe?", "Yes. It always switches the adapter back on, even if something goes wrong, and checks that it came back. The connection drops for up to half a minute."),
        ],
        NetworkFix.DnsToAutomatic =>
        [
            new("What it does", "Someone set this PC to use particular DNS servers, and they aren't answering. This switches back to the DNS servers your router hands out."),
            new("Can I undo it?", "Yes. The old servers are saved, and an Undo button puts them back."),
        ],
        _ => // ResetStack
        [
            new("What it does", "Resets Windows' core network settings (Winsock and TCP/IP) to how they were when Windows was installed. This clears damage left behind by VPNs, security software or malware."),
            new("Good to know", "It needs a restart to take effect. Maintenance Machine checks the connection again after you restart. VPN or security software may need to be reinstalled afterwards."),
            new("Is it safe?", "A restore point is made first, so the change can be undone with System Restore."),
        ],
    };
}
