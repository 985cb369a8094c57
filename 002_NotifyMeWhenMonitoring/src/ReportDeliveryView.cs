namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Lightweight delivery log row for the report-run response: the channel, the delivery
/// status, how many attempts were made, the last error, and when the next attempt is due or
/// when the delivery completed.
/// </summary>
public sealed record ReportDeliveryView(
    string Channel,
    string Status,
    int Attempts,
    string? LastError,
    DateTimeOffset? NextAttemptUtc,
    DateTimeOffset? CompletedUtc);
