using System.Text.Json;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Shared runtime for the "the set of things on this machine changed" watch types: new and removed
/// startup entries, new listening ports. The first run records the set and reports nothing, so
/// turning a watch on doesn't produce one alert per existing item. The saved set is keyed by each
/// item's stable identity, and remembers a friendly name for removed items.
/// </summary>
public sealed class SnapshotRuntime(Func<IReadOnlyList<SnapshotItem>> read, SnapshotOptions options,
    Func<WatchContext, SnapshotDiff, List<WatchEvent>>? report = null) : IWatchRuntime
{
    /// <summary>
    /// Key under which the serialized set lives in the watch's state; changing it makes every
    /// existing watch look like a first run and re-record silently.
    /// </summary>
    public const string StateKey = "snapshot";

    /// <summary>Refuse an absurd item count - a watch that reads 20,000 things is broken.</summary>
    private const int MaxItems = 20000;

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        IReadOnlyList<SnapshotItem> items;
        // The read runs off the calling thread because registry and directory walks block. Only
        // the listed exception types become an error result; anything else propagates to the
        // caller.
        try { items = await Task.Run(read, ct); }
        catch (WatchCheckException ex) { return WatchCheckResult.Error(ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException or InvalidOperationException or System.Security.SecurityException)
        {
            return WatchCheckResult.Error($"Couldn't read the {options.Noun} list: {WatchText.Clip(ex.Message, 200)}");
        }
        // Checked before any state is touched, so an oversized read leaves yesterday's set intact.
        if (items.Count > MaxItems) return WatchCheckResult.Error($"More than {MaxItems:N0} {options.Noun}s: too many to watch.");

        var stored = Load(ctx.State.Get(StateKey));
        // The scopes we were able to read this round. A scope missing from this set is one we
        // couldn't reach (a profile's registry hive won't load): absence there says nothing about
        // the item, so we keep it yesterday's way rather than reporting a removal.
        var scopesPresent = items.Where(i => i.IsMarker && i.Scope is not null).Select(i => i.Scope!).ToHashSet(StringComparer.Ordinal);
        var current = new Dictionary<string, Saved>(StringComparer.Ordinal);
        foreach (var i in items)
        {
            // Markers only prove a scope was read; they never enter the saved set, so they can't
            // show up as added or removed.
            if (i.IsMarker) continue;
            if (i.Unavailable)
            {
                // This one value failed to read but the rest of the key read fine. Keep yesterday's
                // copy, so a single odd entry can neither vanish from the set nor fire a removal.
                if (stored is not null && stored.TryGetValue(i.Key, out var old)) current[i.Key] = old;
                continue;
            }
            // A duplicate key from the probe overwrites the earlier one: last item read wins.
            current[i.Key] = new Saved(i.Label, i.Detail, i.Scope);
        }
        // Everything inside a scope we couldn't read is carried forward unchanged.
        if (stored is not null)
            foreach (var kv in stored.Where(kv => kv.Value.Scope is not null && !scopesPresent.Contains(kv.Value.Scope) && !current.ContainsKey(kv.Key)))
                current[kv.Key] = kv.Value;

        // On the test run this doesn't touch the saved copy either: a test neither seeds the
        // baseline nor resets it.
        if (!ctx.IsTest)
            ctx.State.Set(StateKey, JsonSerializer.Serialize(current.ToDictionary(kv => kv.Key, kv =>
                new[] { kv.Value.Label, kv.Value.Detail, kv.Value.Scope ?? string.Empty })));

        // No saved set (first run, or a store that failed to parse) means the set was just
        // recorded and nothing is reported.
        if (stored is null)
            return WatchCheckResult.Ok($"Watching. {current.Count:N0} {options.Noun}(s) right now (not reported).");

        var added = current.Where(kv => !stored.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
        var removed = stored.Where(kv => !current.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
        // Only Detail is compared. A new Label under the same key is stored but never reported as
        // a change.
        var changed = current.Where(kv => stored.TryGetValue(kv.Key, out var a) && a.Detail != kv.Value.Detail)
            .Select(kv => (Now: kv.Value, Before: stored[kv.Key])).ToList();

        var found = new List<WatchEvent>();
        // A custom report callback replaces the built-in alerts entirely, and the Report* options
        // are not applied to it.
        if (report is not null)
            found = report(ctx, new SnapshotDiff(
                current.Where(kv => !stored.ContainsKey(kv.Key)).Select(kv => AsEntry(kv.Key, kv.Value)).ToList(),
                stored.Where(kv => !current.ContainsKey(kv.Key)).Select(kv => AsEntry(kv.Key, kv.Value)).ToList(),
                current.Where(kv => stored.TryGetValue(kv.Key, out var a) && a.Detail != kv.Value.Detail)
                    .Select(kv => (AsEntry(kv.Key, kv.Value), AsEntry(kv.Key, stored[kv.Key]))).ToList()));
        else
        {
            if (options.ReportAdded && added.Count > 0)
                found.Add(WatchText.Alert(ctx, $"{added.Count} new {options.Noun}(s)", Lines(added.Select(a => Describe(a)))));
            if (options.ReportRemoved && removed.Count > 0)
                found.Add(WatchText.Alert(ctx, $"{removed.Count} {options.Noun}(s) removed", Lines(removed.Select(r => Describe(r)))));
            if (options.ReportChanged && changed.Count > 0)
                found.Add(WatchText.Alert(ctx, $"{changed.Count} {options.Noun}(s) changed", Lines(changed.Select(c => Describe(c.Now, c.Before)))));
        }

        // The counts cover all three kinds even when an option turns its alert off, so the summary
        // can mention removals that produced no email.
        var summary = $"{current.Count:N0} {options.Noun}(s); {added.Count} new, {removed.Count} removed, {changed.Count} changed";
        return found.Count > 0 ? WatchCheckResult.Alert(summary, found) : WatchCheckResult.Ok(summary);
    }

    private IEnumerable<string> Lines(IEnumerable<string> described)
    {
        var all = described.ToList();
        // With names hidden only the count goes out, so nothing identifying leaves the machine.
        if (!options.ShowLabels) return [$"{all.Count} item(s). Turn on the names option to see which."];
        return WatchText.Capped(all, 10);
    }

    /// <summary>
    /// With an old value the two details get 60 characters each, keeping the line near the 120 used
    /// for a single value.
    /// </summary>
    private string Describe(Saved item, Saved? old = null)
    {
        var text = item.Label;
        if (options.ShowDetails && item.Detail.Length > 0)
            text += old is null
                ? $" ({WatchText.Clip(item.Detail, 120)})"
                : $" ({WatchText.Clip(old.Detail, 60)} -> {WatchText.Clip(item.Detail, 60)})";
        return text;
    }

    /// <summary>What we keep per item between runs - enough to name it when it's gone, and to notice
    /// when an existing one's value changes.</summary>
    private sealed record Saved(string Label, string Detail, string? Scope = null);

    /// <summary>
    /// Returns null for empty or corrupt input, which the caller treats as a first run. Entries
    /// shorter than two elements are dropped, and an empty third element reads back as "no scope".
    /// </summary>
    private static Dictionary<string, Saved>? Load(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string[]>>(json);
            return loaded?
                .Where(kv => kv.Value is not null && kv.Value.Length >= 2)
                .ToDictionary(kv => kv.Key, kv =>
                    new Saved(kv.Value[0] ?? string.Empty, kv.Value[1] ?? string.Empty,
                        kv.Value.Length > 2 && !string.IsNullOrEmpty(kv.Value[2]) ? kv.Value[2] : null), StringComparer.Ordinal);
        }
        catch (JsonException) { return null; } // a corrupt store is treated as "first run" - re-record, report nothing
    }

    /// <summary>
    /// Scope is not passed on; report callbacks see only key, label and detail.
    /// </summary>
    private static SnapshotEntry AsEntry(string key, Saved v) => new(key, v.Label, v.Detail);
}
