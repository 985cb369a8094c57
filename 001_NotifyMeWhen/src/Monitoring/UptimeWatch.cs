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
