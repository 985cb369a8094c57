using System.Collections.Generic;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// A ping (reachability) monitor: checks that a host answers a ping and declares it down once
/// <see cref="FailureThreshold"/> pings fail within <see cref="WindowSeconds"/>. Each monitor
/// owns its own recipients and notifies on declared-down (and, when enabled, on recovery).
/// </summary>
public sealed record PingMonitorConfig
{
    /// <summary>
    /// Empty string by default, never null. An uninitialized monitor has blank Id, Name and Host
    /// rather than null ones.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>Hostname or IP address to ping.</summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>Seconds between pings.</summary>
    public int IntervalSeconds { get; init; } = 10;

    /// <summary>Per-ping timeout in milliseconds.</summary>
    public int TimeoutMs { get; init; } = 2000;

    /// <summary>Failed pings within the window that declare the host down.</summary>
    public int FailureThreshold { get; init; } = 3;

    /// <summary>Sliding failure window in seconds; mirrors <c>WatchConfig.WindowSeconds</c>.</summary>
    public int WindowSeconds { get; init; } = 60;

    /// <summary>
    /// Starts as an empty list, so callers can add recipients or enumerate them without a null
    /// check. An empty list means a declared-down event reaches nobody.
    /// </summary>
    public List<string> Recipients { get; init; } = [];

    /// <summary>Notify when a down host answers again (on by default).</summary>
    public bool NotifyOnRecovery { get; init; } = true;

    /// <summary>
    /// New monitors are on unless explicitly set false, for example when a stored config omits the
    /// field.
    /// </summary>
    public bool Enabled { get; init; } = true;
}
