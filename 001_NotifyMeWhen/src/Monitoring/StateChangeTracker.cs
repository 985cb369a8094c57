namespace NotifyMeWhen.Monitoring;

/// <summary>
/// A target's current condition as far as this machine is concerned, collapsing the several Windows states a
/// service can be in down to the two that are actually interesting plus a question mark.
/// </summary>
public enum WatchedState
{
    /// <summary>Not yet observed, or the check itself is failing.</summary>
    Unknown,

    /// <summary>The application or service is stopped, was uninstalled, or never appears on this machine.</summary>
    Stopped,

    /// <summary>The application or service has started and is running.</summary>
    Running,
}

public enum StateTransition
{
    None,

    /// <summary>Confirmed: the target went from not running to running.</summary>
    Started,

    /// <summary>Confirmed: the target went from running to not running.</summary>
    Stopped,
}

/// <summary>
/// Decides when an observation is really a change of state rather than a hiccup worth reporting.
///
/// There is deliberately no baseline or first-run flag: the first state observed is simply the state being
/// watched, and nothing is reported for it.
///
/// A change must hold continuously for the confirmation time before it is considered real; a brief flap
/// back to the confirmed state resets the clock.
/// </summary>
public sealed class StateChangeTracker(TimeSpan confirm)
{
    /// <summary>
    /// Zero is allowed and means a change is confirmed on the first differing observation.
    /// </summary>
    private readonly TimeSpan _confirm = confirm < TimeSpan.Zero
        ? throw new ArgumentOutOfRangeException(nameof(confirm))
        : confirm;

    /// <summary>The state carried since the last confirmed transition. Unknown until the first observation lands.</summary>
    public WatchedState Confirmed { get; private set; } = WatchedState.Unknown;

    /// <summary>When <see cref="Confirmed"/> was last confirmed, for the status page.</summary>
    public DateTimeOffset? ConfirmedSince { get; private set; }

    /// <summary>How long the previous state lasted, recorded when a confirmed change goes through, for the email.</summary>
    public TimeSpan? PreviousStateDuration { get; private set; }

    private WatchedState _pending = WatchedState.Unknown;
    private DateTimeOffset _pendingSince;

    public StateTransition Observe(DateTimeOffset at, WatchedState observed)
    {
        // An unreadable target is not a state: treating it as "stopped" would mean a service that fails to
        // answer once would later be confirmed and emailed as stopped, when all that happened is we lost sight of it.
        if (observed == WatchedState.Unknown)
        {
            return StateTransition.None;
        }

        // Unknown is never stored once a real observation arrives, so this branch runs only once
        // per tracker.
        if (Confirmed == WatchedState.Unknown)
        {
            // First observation sets the baseline. Nothing to report: we do not know there was a change.
            Confirmed = observed;
            ConfirmedSince = at;
            return StateTransition.None;
        }

        // Returning to the confirmed state also drops a pending change, so a later differing
        // observation starts its clock afresh.
        if (observed == Confirmed)
        {
            // A flap back to the original state resets the clock, so only a sustained change counts.
            _pending = WatchedState.Unknown;
            return StateTransition.None;
        }

        // A different observation restarts the clock even if it differs from the previous *pending* value,
        // so a service flapping between stopped and running never accumulates confirmation time on either side.
        if (_pending != observed)
        {
            _pending = observed;
            _pendingSince = at;
        }

        if (at - _pendingSince < _confirm)
        {
            return StateTransition.None;
        }

        // The previous state is measured up to when the change was first seen. For example,
        // running from 10:00 with a stop first seen at 12:00 and confirmed at 12:01 gives 2h.
        PreviousStateDuration = ConfirmedSince.HasValue ? _pendingSince - ConfirmedSince.Value : null;
        Confirmed = observed;
        // The confirmed-since time is backdated to the first sighting, not the confirming
        // observation.
        ConfirmedSince = _pendingSince;
        _pending = WatchedState.Unknown;

        return observed == WatchedState.Running ? StateTransition.Started : StateTransition.Stopped;
    }
}
