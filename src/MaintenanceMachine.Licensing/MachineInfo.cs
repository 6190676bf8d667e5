namespace RaldaVio;

/// <summary>One of a holder's registered machines, as the server reports it (the "Manage my computers" list).</summary>
public sealed record MachineInfo(
    string Id,
    string Label,
    string Os,
    string Version,
    DateTimeOffset LastSeen);
