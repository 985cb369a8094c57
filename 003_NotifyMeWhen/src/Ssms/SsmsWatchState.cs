namespace NotifyMeWhen.Ssms;

/// <summary>How the script's call is going.</summary>
public enum SsmsWatchState
{
    WaitingToStart,   // the call has not started yet
    Running,          // the call is in progress
    Finished,         // the call has ended
    /// <summary>
    /// This differs from Finished because the session ended before the call completed.
    /// </summary>
    SessionLost,      // the session disappeared before the call ended
}
