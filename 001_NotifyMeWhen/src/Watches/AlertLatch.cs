namespace NotifyMeWhen.Watches;

/// <summary>
/// The debounced alert, shared by every check.
/// Raise when the condition has held for <c>raiseAfter</c> consecutive runs, clear once
/// it has been absent for <c>clearAfter</c> consecutive runs - with both at 1 it alerts
/// the moment it is wrong and clears the moment it is right again; with either raised a
/// single blip (or a one-run all-clear) neither fires nor cancels anything. The state can
/// be put back with <see cref="Restore"/>, so the debounce survives a service restart.
/// </summary>
public sealed class AlertLatch
{
    private readonly int _raiseAfter;
    private readonly int _clearAfter;
    private int _run; // consecutive runs the condition has / has not been observed

    public AlertLatch(int raiseAfter = 1, int clearAfter = 1)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(raiseAfter, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(clearAfter, 1);
        _raiseAfter = raiseAfter;
        _clearAfter = clearAfter;
    }

    /// <summary>Is the alert on the operator's screen right now.</summary>
    public bool Active { get; private set; }

    /// <summary>The run counter, for persisting between watch runs.</summary>
    public int Run => _run;

    /// <summary>Put the latch back where the previous run left it.</summary>
    public void Restore(bool active, int run)
    {
        Active = active;
        // A stored counter out of range is clamped to 0..1,000,000, so a corrupt value can't
        // overflow or go negative.
        _run = Math.Clamp(run, 0, 1000000);
    }

    /// <summary>One run's answer: does the condition hold right now.</summary>
    public LatchChange Update(bool conditionHolds)
    {
        if (!Active)
        {
            // Any run where the condition doesn't hold resets the count. With raiseAfter 3 the
            // pattern holds, holds, misses, holds needs two more holds after that.
            _run = conditionHolds ? _run + 1 : 0;
            if (_run >= _raiseAfter)
            {
                Active = true;
                // The counter goes back to zero on each flip, so it then counts runs toward the
                // opposite change.
                _run = 0;
                return LatchChange.Raised;
            }
        }
        else
        {
            _run = conditionHolds ? 0 : _run + 1;
            if (_run >= _clearAfter)
            {
                Active = false;
                _run = 0;
                return LatchChange.Cleared;
            }
        }
        return LatchChange.None;
    }

    /// <summary>What one run did to a set of named latches.</summary>
    /// <param name="Raised">Names whose latch went active on this run.</param>
    /// <param name="Cleared">Names whose latch went quiet on this run.</param>
    /// <param name="Active">Every name whose latch is active now.</param>
    public sealed record Change(List<string> Raised, List<string> Cleared, List<string> Active);

    /// <summary>
    /// Gives each named latch this run's answer (<paramref name="holds"/> null: no answer this run,
    /// the latch stays as it was) and says which went active, which went quiet and which are active.
    /// </summary>
    public static Change Apply(IReadOnlyDictionary<string, AlertLatch> latches, Func<string, bool?> holds)
    {
        var change = new Change([], [], []);
        foreach (var (name, latch) in latches)
        {
            var update = holds(name) is { } h ? latch.Update(h) : LatchChange.None;
            if (update == LatchChange.Raised) change.Raised.Add(name);
            if (update == LatchChange.Cleared) change.Cleared.Add(name);
            if (latch.Active) change.Active.Add(name);
        }
        return change;
    }
}

/// <summary>What <see cref="AlertLatch.Update"/> did about the debounce.</summary>
public enum LatchChange { None, Raised, Cleared }
