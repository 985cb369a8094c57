using System;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// What the GUI shows for one Start/Stop monitor: the saved config plus its live running
/// status and last event.
/// </summary>
public sealed record StartStopWatchView(
    StartStopWatchConfig Config,
    string State,                      // Unknown/Watching/Running/Stopped/Missing/Disabled
    DateTimeOffset? Since,
    DateTimeOffset? LastCheckAt,
    string Detail);
