namespace MaintenanceMachine.App.Services.Updates;

/// <summary>Where the updates come from.</summary>
public static class UpdateFeed
{
    /// <summary>The setting that points the program at another feed: a URL, or a folder holding a release.</summary>
    public const string Variable = "MAINTENANCE_MACHINE_UPDATE_FEED";

    /// <summary>
    /// The product's own feed. Its address is not among these sources, so this names an example host in the
    /// manner of the feedback address; the setting points the program at a real feed.
    /// </summary>
    public const string Default = "https://updates-site.example/maintenance-machine";

    /// <summary>The setting when it is set, else <see cref="Default"/>. Velopack takes either a URL or a folder.</summary>
    public static string Resolve()
    {
        var feed = Environment.GetEnvironmentVariable(Variable);
        // A set but blank value falls back to the default. Surrounding spaces are trimmed, so a
        // pasted path or URL still works.
        return string.IsNullOrWhiteSpace(feed) ? Default : feed.Trim();
    }
}
