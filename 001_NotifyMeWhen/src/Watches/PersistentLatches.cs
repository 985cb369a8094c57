using System.Text.Json;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Named <see cref="AlertLatch"/>es kept in the watch's state between runs, so a debounce that is
/// half way to raising or clearing survives a new runtime and a service restart.
/// </summary>
public sealed class PersistentLatches(int raiseAfter, int clearAfter)
{
    private const string StateKey = "latches";
    private readonly Dictionary<string, AlertLatch> _latches = new(StringComparer.Ordinal);

    /// <summary>Puts every latch back where the last saved run left it.</summary>
    public void Load(WatchContext ctx)
    {
        _latches.Clear();
        var json = ctx.State.Get(StateKey);
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            var saved = JsonSerializer.Deserialize<Dictionary<string, int[]>>(json);
            foreach (var (key, v) in saved ?? [])
                if (v is { Length: 2 }) Latch(key).Restore(v[0] == 1, v[1]);
        }
        catch (JsonException) { }
    }

    public void Save(WatchContext ctx) => ctx.State.Set(StateKey, JsonSerializer.Serialize(
        _latches.ToDictionary(kv => kv.Key, kv => new[] { kv.Value.Active ? 1 : 0, kv.Value.Run })));

    public LatchChange Update(string key, bool conditionHolds) => Latch(key).Update(conditionHolds);

    public bool IsActive(string key) => _latches.TryGetValue(key, out var latch) && latch.Active;

    private AlertLatch Latch(string key)
    {
        if (!_latches.TryGetValue(key, out var latch)) _latches[key] = latch = new AlertLatch(raiseAfter, clearAfter);
        return latch;
    }
}
