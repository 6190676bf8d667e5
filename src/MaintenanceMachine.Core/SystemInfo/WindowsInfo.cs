using System;
using System.Globalization;

namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// The Windows installation itself — which edition, which version, and whether it's switched on.
/// </summary>
public sealed record WindowsInfo(
    /// <summary>The edition in plain words: "Windows 11 Home", "Windows 10 Pro". Never the build-id string.</summary>
    string Edition,
    /// <summary>The release the edition sits in ("24H2"), or a placeholder when unreadable.</summary>
    string Version,
    /// <summary>The OS build number — 26100, say.</summary>
    int Build,
    /// <summary>
    /// The patch level within the build: 26100.8246 is build 26100, revision 8246 — how far behind the
    /// last set of updates this machine is. Optional because it lives in a different place from most
    /// of what's here (the registry, not the `Win32_OperatingSystem` class).
    /// </summary>
    int? Revision,
    /// <summary>When Windows itself was installed. Optional: unreadable on some freshly-imaged boxes.</summary>
    DateTimeOffset? InstalledAt,
    /// <summary>When the machine last started up.</summary>
    DateTimeOffset? LastBoot,
    /// <summary>
    /// Whether Windows is activated; <c>null</c> when it can't be told. Unactivated Windows works
    /// but with locked settings and nags, so this is one of the things the System page surfaces.
    /// </summary>
    bool? Activated)
{
    /// <summary>True for Windows 10, which Microsoft ended mainstream support for in October 2025.</summary>
    public bool IsWindows10 => Build is > 0 and < 22000; // everything 22000 (21H2) onward is Windows 11

    /// <summary>
    /// The build as people quote it, with the revision appended — "26100.8246". Which is what
    /// changes when an update lands, so it's the version an update announcement is keyed on.
    /// </summary>
    public string BuildText => Revision is { } rev ? $"{Build}.{rev}" : Build.ToString(CultureInfo.InvariantCulture);
}
