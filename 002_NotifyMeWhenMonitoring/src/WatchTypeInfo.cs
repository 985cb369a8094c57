namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Describes a watch "kind" — one of the things the monitoring service can watch — with its check
/// interval limits and the settings fields it declares.
/// </summary>
public sealed record WatchTypeInfo(
    string Type,            // persisted in the config; never rename
    string DisplayName,
    string Description,
    int DefaultCheckSeconds,
    int MinCheckSeconds,
    List<WatchField> Fields,
    string? Notice = null,
    int? DefaultTimeoutSeconds = null,
    int? DefaultCooldownMinutes = null)
{
    /// <summary>The minimum check interval of a watch type that names none of its own.</summary>
    public const int MinimumIntervalSeconds = 30;
}
