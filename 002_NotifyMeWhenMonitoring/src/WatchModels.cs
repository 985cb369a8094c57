namespace NotifyMeWhen.Monitoring;

/// <summary>A watch to start monitoring: which kind, what to call it, who to tell, and the kind's settings.</summary>
public sealed record WatchConfig
{
    /// <summary>Assigned by the caller when the watch is created; unique across the file.</summary>
    public string Id { get; init; } = string.Empty;
    /// <summary>
    /// Validate and Normalize read the fields from the WatchTypeInfo passed in with this config, so
    /// the caller must pick the kind whose Type matches this value.
    /// </summary>
    public string Type { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Validate keeps this between the kind's MinCheckSeconds and 86400, which is one day.
    /// </summary>
    public int CheckSeconds { get; init; } = 60;
    public List<string> Recipients { get; init; } = new();
    /// <summary>
    /// All values are strings, even for Number and Bool fields. After Normalize, only the kind's
    /// declared keys remain.
    /// </summary>
    public Dictionary<string, string> Settings { get; init; } = new();
}

/// <summary>A watch plus its live state, as shown on the dashboard.</summary>
public sealed record WatchView(
    WatchConfig Config,
    string TypeName,
    string State,
    string Detail,
    DateTimeOffset? Since,
    DateTimeOffset? LastCheckAt);

/// <summary>Result of "Test check now" — one check of the current settings, nothing persisted or alerted.</summary>
public sealed record WatchTestResult(
    bool Ok,
    string State,
    string Detail,
    List<string> WouldAlert,
    string? Error);
