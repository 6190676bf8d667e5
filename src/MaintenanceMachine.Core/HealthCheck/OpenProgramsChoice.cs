using MaintenanceMachine.Core.Formatting;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// Part of the junk can only be cleaned with some programs closed. The person chooses whether to close them; this
/// holds what each choice frees, and names the fix to match.
/// </summary>
/// <param name="Programs">The open programs holding junk back.</param>
/// <param name="BytesNow">What can be cleaned with them left open.</param>
/// <param name="BytesWaiting">What only comes free once they are closed.</param>
public sealed record OpenProgramsChoice(IReadOnlyList<OpenProgram> Programs, long BytesNow, long BytesWaiting)
{
    /// <summary>The programs' names as one phrase: "Firefox and Chrome".</summary>
    public string Names => JoinNames(Programs.Select(p => p.Name).ToList());

    /// <summary>The fix's title when the person lets it close the programs.</summary>
    public string CloseTitle => $"Close {Names} and clean up {ByteSize.Format(BytesNow + BytesWaiting)} of junk";

    /// <summary>The fix's title when the programs stay open.</summary>
    public string KeepTitle => $"Clean up {ByteSize.Format(BytesNow)} of junk without closing {Names}";

    /// <summary>Names joined the way a sentence lists them: "A", "A and B", "A, B and C".</summary>
    public static string JoinNames(IReadOnlyList<string> names) => names.Count switch
    {
        0 => string.Empty,
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };
}
