namespace NotifyMeWhen.Ssms;

/// <summary>
/// Pure transition logic for the SSMS watch, kept separate from polling so the unusual cases
/// (consecutive idle polls, window/session loss, monitor startup in either state) can be tested
/// without a live SQL Server.
/// </summary>
public sealed class SsmsWatchTracker
{
  /// <summary>
  /// Consecutive not-running polls required before a query is considered finished, so a single
  /// idle observation between requests doesn't end the watch.
  /// </summary>
  public const int IdlePollsToConfirm = 3;

  public SsmsWatchState State { get; private set; } = SsmsWatchState.WaitingToStart;

  /// <summary>The query was seen running at least once.</summary>
  public bool WasRunning => StartedAt.HasValue;

  public bool IsTerminal => State is SsmsWatchState.Finished or SsmsWatchState.SessionLost;

  public DateTimeOffset? StartedAt { get; private set; }

  public DateTimeOffset? LastRunningAt { get; private set; }

  public DateTimeOffset? EndedAt { get; private set; }

  public TimeSpan? Duration =>
    StartedAt.HasValue && EndedAt.HasValue ? EndedAt.Value - StartedAt.Value : null;

  private DateTime? _loginTime;
  private bool _loginTimeKnown;
  private int _idlePolls;

  /// <summary>
  /// Apply one observation and return the resulting state. Session loss is checked before idle
  /// so a vanished session is never mistaken for clean termination, and once terminal the state
  /// is frozen (observations keep arriving during shutdown).
  /// </summary>
  public SsmsWatchState Observe(SsmsObservation o)
  {
    if (IsTerminal)
    {
      return State;
    }

    if (!o.SessionVisible)
    {
      return Lose(o.At);
    }

    if (!_loginTimeKnown)
    {
      _loginTime = o.SessionLoginTime;
      _loginTimeKnown = true;
    }
    else if (o.SessionLoginTime != _loginTime)
    {
      // The SPID has been reused by a different connection.
      return Lose(o.At);
    }

    if (o.Running)
    {
      _idlePolls = 0;
      LastRunningAt = o.At;
      if (State == SsmsWatchState.WaitingToStart)
      {
        State = SsmsWatchState.Running;
        StartedAt = o.At - (o.RequestElapsed ?? TimeSpan.Zero);
      }
    }
    else if (State == SsmsWatchState.Running)
    {
      // Idle here means "no request at poll time"; this debounce absorbs short gaps between
      // requests before the query is declared finished.
      _idlePolls++;
      if (_idlePolls >= IdlePollsToConfirm)
      {
        State = SsmsWatchState.Finished;
        EndedAt = LastRunningAt;
      }
    }

    // An idle first observation leaves the state WaitingToStart; the confirmation poll rule applies
    // when (if ever) a Running observation is seen.
    return State;
  }

  private SsmsWatchState Lose(DateTimeOffset at)
  {
    State = SsmsWatchState.SessionLost;
    EndedAt = at;
    return State;
  }
}
