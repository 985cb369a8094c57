namespace NotifyMeWhen.Monitoring;

public enum ThrottleDecision
{
    /// <summary>Under the cap: send the email as usual.</summary>
    Allowed,

    /// <summary>The cap-th change in the window: send the email, and let it say that further changes are held back.</summary>
    AllowedLast,

    /// <summary>Over the cap: the change is still recorded (it is on the confirmed status page), only the email is dropped.</summary>
    Suppressed,
}

/// <summary>
/// For one monitor: the first <c>max - 1</c> changes in a rolling window are reported untouched, the
/// <c>max</c>-th is still sent but says further changes are held back, and everything after is dropped until
/// the oldest sent change ages out of the window. Exactly <c>max</c> notifications go out in any window.
///
/// The cap exists to stop one misbehaving target from flooding the inbox, not to limit normal use.
/// </summary>
public sealed class NotificationThrottle
{
    private readonly int _max;
    private readonly TimeSpan _window;
    private readonly Queue<DateTimeOffset> _sent = new();

    public NotificationThrottle(int max, TimeSpan window)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(max, 1);
        _max = max;
        _window = window;
    }

    public ThrottleDecision TryAcquire(DateTimeOffset now)
    {
        // Entries older than the window leave the queue, so the window is rolling and not fixed
        // hourly buckets.
        while (_sent.Count > 0 && now - _sent.Peek() >= _window)
        {
            _sent.Dequeue();
        }

        // A suppressed call is not enqueued, so dropped changes never extend the quiet period.
        if (_sent.Count >= _max)
        {
            return ThrottleDecision.Suppressed;
        }

        _sent.Enqueue(now);
        // With a max of 6, the 6th send in a window returns AllowedLast and the 7th returns
        // Suppressed until the oldest send ages out.
        return _sent.Count == _max ? ThrottleDecision.AllowedLast : ThrottleDecision.Allowed;
    }
}
