using System;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// One ping monitor plus its live state, for the settings UI and <c>GET /api/pings</c>.
/// Nullable fields carry the honest pre-data state: <see cref="LastPingOk"/> is null until the
/// first ping, and <see cref="DownSince"/> is null while the monitor is not <c>Down</c>.
/// </summary>
public sealed record PingMonitorView(
    PingMonitorConfig Config,
    string State,
    DateTimeOffset? LastPingAt,
    bool? LastPingOk,
    string? LastError,
    int FailuresInWindow,
    DateTimeOffset? DownSince);
