using System.Globalization;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.Core.Repair;

/// <summary>A servicing component identified by its version.</summary>
public sealed partial record ComponentVersion(string Architecture, string Name, int Build, int Revision)
{
    // Picks the architecture, name, build and revision out of a "CSI Payload Corrupt" line.
    [GeneratedRegex(@"CSI Payload Corrupt\b[^\r\n]*?\s(?<arch>[a-z0-9]+)_(?<name>[^\s\\]+?)_31bf3856ad364e35_10\.0\.(?<build>\d{1,6})\.(?<rev>\d{1,6})_", RegexOptions.IgnoreCase)]
    private static partial Regex PayloadRegex();

    // Every failure sentence, whatever its wording.
    [GeneratedRegex(@"CSI Payload Corrupt\b[^\r\n]*")]
    private static partial Regex PayloadLineRegex();

    /// <summary>
    /// A match needs the 10.0.&lt;build&gt;.&lt;rev&gt; shape after the fixed token, so a line
    /// worded otherwise yields nothing here but still counts in CorruptPayloadLines. Build and
    /// revision are capped at six digits, so int.Parse cannot overflow. Duplicate lines give
    /// duplicate entries; "amd64_foo_…_10.0.26100.1742_" gives (amd64, foo, 26100, 1742).
    /// </summary>
    public static IReadOnlyList<ComponentVersion> CorruptPayloads(string cbs)
        => PayloadRegex().Matches(cbs)
            .Select(m => new ComponentVersion(
                m.Groups["arch"].Value,
                m.Groups["name"].Value,
                int.Parse(m.Groups["build"].Value, CultureInfo.InvariantCulture),
                int.Parse(m.Groups["rev"].Value, CultureInfo.InvariantCulture)))
            .ToList();

    /// <summary>Raw "CSI Payload Corrupt" lines, duplicates included — the sentence count.</summary>
    public static int CorruptPayloadLines(string cbs) => PayloadLineRegex().Count(cbs);
}

/// <summary>The two numbers that decide whether a component's files are too old to verify.</summary>
public sealed record WindowsBuild(int Build, int Ubr)
{
    /// <summary>Maps a build to its servicing family; 26200 shares the 26100 family.</summary>
    public static int ServicingFamily(int build) => build == 26200 ? 26100 : build;

    /// <summary>
    /// How many revisions a component may lag behind the installed update level before it counts as old.
    /// </summary>
    public const int OldRevisionMargin = 1000;

    /// <summary>
    /// Strictly more than <see cref="OldRevisionMargin"/> behind, within the same servicing family.
    /// </summary>
    public bool IsOld(ComponentVersion component)
        => ServicingFamily(component.Build) == ServicingFamily(Build)
            && component.Revision + OldRevisionMargin < Ubr;
}
