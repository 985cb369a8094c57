namespace NotifyMeWhen.Watches;

/// <summary>A keyed set of conditions, each of which holds or it doesn't, and each debounced
/// by its own <see cref="AlertLatch"/> with the same raise/clear counts.</summary>
public sealed class ConditionSet
{
    private readonly int _raiseAfter;
    private readonly int _clearAfter;
    private readonly Dictionary<string, AlertLatch> _latches = new(StringComparer.Ordinal);

    public ConditionSet(int raiseAfter = 1, int clearAfter = 1)
    {
        _raiseAfter = raiseAfter;
        _clearAfter = clearAfter;
    }

    /// <summary>One run's answer for one condition (a broker, a log source, a rule).</summary>
    public LatchChange Update(string key, bool holds)
    {
        // A latch is made on a key's first sight; keys are never removed, so one that stops
        // appearing keeps its last state.
        if (!_latches.TryGetValue(key, out var latch))
        {
            // The counts are passed on unchecked; AlertLatch throws for either one below 1.
            _latches[key] = latch = new(_raiseAfter, _clearAfter);
        }

        return latch.Update(holds);
    }

    /// <summary>Is this condition alert-raised right now.</summary>
    public bool IsActive(string key) => _latches.TryGetValue(key, out var latch) && latch.Active;

    /// <summary>Is anything still alert-raised.</summary>
    public bool AnyActive => _latches.Values.Any(l => l.Active);
}
