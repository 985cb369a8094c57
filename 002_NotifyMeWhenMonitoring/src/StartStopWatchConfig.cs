using System.Collections.Generic;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// The config a user saves for a Start/Stop monitor: watch a Windows service or an
/// application and email when it starts and/or stops.
/// </summary>
/// <remarks>
/// <see cref="Kind"/> is <c>Service</c> (watch the named Windows service) or
/// <c>Process</c> (watch for a running process with that name - the thing most people mean
/// by "has this app exited"). <see cref="Target"/> is that service name / process name.
/// </remarks>
public sealed record StartStopWatchConfig {
    /// <summary>
    /// Defaults are placeholders: an empty Name or an empty Recipients list fails validation until
    /// the user fills them in.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary><c>Service</c> or <c>Process</c>.</summary>
    public string Kind { get; init; } = "Service";

    /// <summary>The Windows service name (e.g. <c>W3SVC</c>) or running process name (e.g.
    /// <c>notepad</c>, no <c>.exe</c>).</summary>
    public string Target { get; init; } = string.Empty;

    /// <summary>Email when it goes from stopped to running.</summary>
    public bool NotifyOnStart { get; init; } = true;

    /// <summary>Email when it goes from running to stopped.</summary>
    public bool NotifyOnStop { get; init; } = true;

    /// <summary>Exactly one "is it running" check is made every this many seconds. 1–3600.</summary>
    public int CheckSeconds { get; init; } = 5;

    /// <summary>The new state has to hold for this long before an email is sent, so a restart
    /// bouncing the target for a few seconds doesn't read as a genuine stop + start pair.
    /// 0 = notify on the very first check that sees it.</summary>
    public int ConfirmSeconds { get; init; } = 10;

    /// <summary>
    /// An empty list is never accepted by the validator; at least one address is required.
    /// </summary>
    public List<string> Recipients { get; init; } = [];

    public bool Enabled { get; init; } = true;
}
