namespace NotifyMeWhen.Watches;

/// <summary>
/// The end of a check that judges one condition: the condition goes through a latch kept in the
/// watch's state, one email when it has held the set number of checks in a row and one when it
/// stops, and the status follows the latch.
/// </summary>
public static class LatchedOutcome
{
    public static WatchCheckResult Judge(WatchContext ctx, int inARow, bool holds, string summary, string raised, string cleared)
    {
        var latches = new PersistentLatches(Math.Clamp(inARow, 1, 100), 1);
        latches.Load(ctx);
        var change = latches.Update("condition", holds);
        latches.Save(ctx);
        var events = change switch
        {
            LatchChange.Raised => new List<WatchEvent> { WatchText.Alert(ctx, raised, summary) },
            LatchChange.Cleared => new List<WatchEvent> { WatchText.Alert(ctx, cleared, summary) },
            _ => new List<WatchEvent>(),
        };
        return latches.IsActive("condition") ? WatchCheckResult.Alert(summary, events) : WatchCheckResult.Ok(summary, events);
    }
}
