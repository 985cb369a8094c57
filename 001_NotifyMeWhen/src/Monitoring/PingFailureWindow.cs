namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Decides the up/down transitions for one ping monitor. Pure logic: the caller supplies the
/// clock and the ping result, so this is unit-testable without real time or network.
///
/// <para>The monitor goes DOWN once <c>FailureThreshold</c> failures fall inside
/// <c>WindowSeconds</c>, so a single lost packet never wakes anyone up.
/// RecoverySuccessesRequired is the one value not configured via settings, on purpose:
/// 2 consecutive good pings is enough to confirm the machine is genuinely back.</para>
/// </summary>
public sealed class PingFailureWindow
{
    /// <summary>
    /// Counted in successive Record calls regardless of time; a single failure resets the count to
    /// zero.
    /// </summary>
    public const int RecoverySuccessesRequired = 2;

    private readonly int _threshold;
    private readonly TimeSpan _window;
    /// <summary>
    /// Oldest failure at the head, so pruning only ever needs to look at the front.
    /// </summary>
    private readonly Queue<(DateTimeOffset At, string? Error)> _failures = new();
    private int _consecutiveSuccesses;
    /// <summary>
    /// Kept across successes so the recovery email can still report the error that caused the
    /// outage.
    /// </summary>
    private string? _lastError;

    public PingFailureWindow( int threshold, TimeSpan window )
    {
        ArgumentOutOfRangeException.ThrowIfLessThan( threshold, 1 );
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual( window, TimeSpan.Zero );

        _threshold = threshold;
        _window = window;
    }

    public bool IsDown { get; private set; }

    public DateTimeOffset? DownSince { get; private set; }

    public int FailuresInWindow => _failures.Count;

    /// <summary>Feed one ping result at the time it was taken.</summary>
    public PingEvaluation Record( DateTimeOffset at, bool success, string? error )
    {
        // Drop failures that have aged out of the window before evaluating.
        while ( _failures.Count > 0 && at - _failures.Peek().At > _window )
            _failures.Dequeue();

        if ( success )
        {
            _consecutiveSuccesses++;
        }
        else
        {
            _consecutiveSuccesses = 0;
            _lastError = error;
            _failures.Enqueue( (at, error) );
        }

        // Read after pruning and enqueueing, so it reflects the window as of this ping.
        var firstFailureAt = _failures.Count > 0 ? _failures.Peek().At : ( DateTimeOffset? )null;

        // Fires once per outage; IsDown blocks repeat Down results until recovery resets it.
        if ( !IsDown && _failures.Count >= _threshold )
        {
            IsDown = true;
            // Down is dated from the oldest failure still in the window, not from the ping that
            // crossed the threshold.
            DownSince = firstFailureAt;

            return new PingEvaluation( PingTransition.Down, _failures.Count, firstFailureAt, DownSince, _lastError );
        }

        // Checked after the Down branch, so a ping that turns the monitor down can never also
        // recover it.
        if ( IsDown && _consecutiveSuccesses >= RecoverySuccessesRequired )
        {
            // Captured before the reset so the Recovered result still reports the outage start and
            // failure count.
            var downSince = DownSince;
            var failureCount = _failures.Count;

            IsDown = false;
            DownSince = null;
            // Clearing means a fresh outage needs a full threshold of new failures.
            _failures.Clear();
            _consecutiveSuccesses = 0;

            return new PingEvaluation( PingTransition.Recovered, failureCount, firstFailureAt, downSince, _lastError );
        }

        return new PingEvaluation( PingTransition.None, _failures.Count, firstFailureAt, DownSince, _lastError );
    }
}
