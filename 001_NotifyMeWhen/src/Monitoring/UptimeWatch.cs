namespace NotifyMeWhen.Monitoring;

/// <summary>
/// What a pinged host did since the last check.
/// </summary>
public enum PingTransition
{
    /// <summary>
    /// None means no change since the last check, so repeated Down results don't raise repeat
    /// alerts.
    /// </summary>
    None,
    Down,
    Recovered
}

/// <summary>
/// Whether a watched service is running. Distinct from a ping: a host can be
/// up while the service on it is stopped.
/// </summary>
public enum WatchedState
{
    /// <summary>
    /// Unknown is the first member and so the enum's default value, distinct from Stopped.
    /// </summary>
    Unknown,
    Running,
    Stopped
}

/// <summary>
/// What the watched service did since the last check.
/// </summary>
public enum StateTransition
{
    None,
    /// <summary>The service went from not running to running.</summary>
    Started,
    /// <summary>The service went from running to not running.</summary>
    Stopped
}

/// <summary>
/// Whether a notification may go out under the current throttle.
/// </summary>
public enum ThrottleDecision
{
    /// <summary>
    /// AllowedLast lets this notification out, but marks it as the final one before the throttle
    /// starts suppressing.
    /// </summary>
    Allowed,
    AllowedLast,
    Suppressed
}
