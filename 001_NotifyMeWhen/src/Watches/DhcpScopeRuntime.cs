/*
 * Reads the DHCP scope counters through an injectable reader, which defaults to
 * DhcpScopeProbe.Read, and works out each scope's in-use percentage. For each scope it rebuilds an
 * AlertLatch from state saved under one key, updates it with whether the scope is unhealthy, and
 * writes the new state back. Scopes that were raised or cleared become at most two alert events.
 * The result is Alert while any saved latch is active and Ok otherwise, with a summary naming the
 * fullest scope. If the reader fails, the check returns an Error result before any state is read
 * or written.
 */
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// One latch per scope; each scope is identified by its scope ID (network address), so scopes
/// appearing, disappearing, or being reordered never mixes up alert state. A scope with no
/// addresses is ignored; when the service's own percentage is missing or invalid it is computed
/// from InUse and Free.
/// </summary>
public sealed class DhcpScopeRuntime : IWatchRuntime
{
    private const string StateKey = "dhcpscope";
    private readonly string _server;
    private readonly int _maxPercent;
    private readonly int _minFree;
    private readonly int _checks;
    private readonly HashSet<string> _skip;
    private readonly bool _details;
    private readonly Func<string?, IReadOnlyList<DhcpScope>> _read;

    /// <summary>
    /// Passing null for read uses DhcpScopeProbe.Read. Settings are clamped, so MaxPercent 150
    /// becomes 100 and Checks 0 becomes 1.
    /// </summary>
    public DhcpScopeRuntime(WatchConfig config, Func<string?, IReadOnlyList<DhcpScope>>? read = null)
    {
        var settings = new WatchSettings(config);
        _server = settings.Str("Server", "");
        _maxPercent = Math.Clamp(settings.Int("MaxPercent", 90), 1, 100);
        _minFree = Math.Clamp(settings.Int("MinFree", 10), 0, 1_000_000);
        _checks = Math.Clamp(settings.Int("Checks", 2), 1, 100);
        _skip = DhcpScopeWatchType.SplitScopes(settings.Str("SkipScopes", ""))
            .ToHashSet(StringComparer.Ordinal);
        _details = settings.Bool("IncludeDetails", true);
        _read = read ?? DhcpScopeProbe.Read;
    }

    /// <summary>
    /// Returns NaN when InUse + Free is 0 or less, so the caller skips the scope. Otherwise it uses
    /// the service's own percentage if that is finite and not negative. If not, it computes the
    /// share: InUse 45, Free 5, Percent NaN gives 45 * 100 / 50 = 90.
    /// </summary>
    internal static double PercentInUse(DhcpScope scope)
    {
        var total = scope.InUse + scope.Free;
        if (total <= 0) { return double.NaN; }

        return double.IsFinite(scope.Percent) && scope.Percent >= 0 ? scope.Percent : scope.InUse * 100.0 / total;
    }

    public async System.Threading.Tasks.Task<WatchCheckResult> CheckAsync(
        WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        IReadOnlyList<DhcpScope> scopes;
        try
        {
            // An empty Server setting is passed as null, which the probe treats as this PC.
            scopes = await Task.Run(() => _read(_server.Length > 0 ? _server : null), ct);
        }
        catch (WatchCheckException exception)
        {
            // Because this returns before state is loaded or saved, each scope keeps the latch
            // values from the previous check.
            return WatchCheckResult.Error(exception.Message);
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException
                                              or InvalidOperationException
                                              or UnauthorizedAccessException)
        {
            return WatchCheckResult.Error("Couldn't read the DHCP scopes: " + WatchText.Clip(exception.Message, 160));
        }

        var state = Load(ctx.State.Get(StateKey));
        // Only scopes tracked in this check are written here. A scope that disappears, is skipped,
        // or has no addresses loses its saved latch and starts fresh if it is tracked again.
        var updated = new Dictionary<string, int[]>(StringComparer.Ordinal); // [run, alerting]
        var raised = new List<string>();
        var cleared = new List<string>();
        var tracked = 0;
        DhcpScope? fullest = null;
        var fullestPercent = -1d;
        var index = 0;
        // Skip entries are compared with ordinal matching, so an entry must match the ScopeId text
        // exactly. The index also counts scopes that are dropped for having no addresses.
        foreach (var scope in scopes.Where(s => !_skip.Contains(s.ScopeId)).Take(1000))
        {
            index++;
            var percent = PercentInUse(scope);
            if (double.IsNaN(percent)) { continue; }

            tracked++;
            if (percent > fullestPercent)
            {
                fullest = scope;
                fullestPercent = percent;
            }

            // With MaxPercent 90 and MinFree 10, a scope at 92% is unhealthy, and so is one at 85%
            // with 8 addresses free. MinFree 0 turns off the free-address test.
            var unhealthy = percent > _maxPercent || (_minFree > 0 && scope.Free < _minFree);
            var alert = new AlertLatch(_checks, 1);
            // Saved state is restored only from a two-element array. Anything else leaves the new
            // latch in its starting state.
            if (state.TryGetValue(scope.ScopeId, out var mem) && mem.Length == 2)
            {
                alert.Restore(mem[1] != 0, mem[0]);
            }

            // With details off, the label is the position number, so scope IDs stay out of the
            // email text.
            var label = _details ? scope.ScopeId : "scope " + index;
            switch (alert.Update(unhealthy))
            {
                case LatchChange.Raised: raised.Add($"{label}: {percent:0.#}% in use, {scope.Free:N0} free of {scope.InUse + scope.Free:N0}"); break;
                case LatchChange.Cleared: cleared.Add($"{label}: {percent:0.#}% in use, {scope.Free:N0} free"); break;
            }
            updated[scope.ScopeId] = [alert.Run, alert.Active ? 1 : 0];
        }

        if (!ctx.IsTest)
        {
            // Test checks don't save anything, so running a test never advances the real latches.
            ctx.State.Set(StateKey, JsonSerializer.Serialize(updated));
        }

        var prefix = _server.Length > 0 ? _server + ": " : string.Empty;
        var events = new List<WatchEvent>();
        if (raised.Count > 0) { events.Add(WatchText.Alert(ctx, $"{prefix}{raised.Count} DHCP scope(s) nearly full", WatchText.Capped(raised, 10))); }
        if (cleared.Count > 0) { events.Add(WatchText.Alert(ctx, $"{prefix}{cleared.Count} DHCP scope(s) have room again", WatchText.Capped(cleared, 10))); }

        var summary = fullest is null
            ? "No scope with addresses to check."
            : $"{tracked} scope(s); fullest is {fullest.ScopeId} at {fullestPercent:0.#}% ({fullest.Free:N0} free)";
        // The result is Alert while any latch is active, not only on the check that raised it.
        return updated.Values.Any(v => v[1] != 0)
            ? WatchCheckResult.Alert(summary, events)
            : WatchCheckResult.Ok(summary, events);
    }

    /// <summary>
    /// Missing, empty, JSON null or malformed state all give an empty dictionary, so every latch
    /// starts fresh.
    /// </summary>
    private static Dictionary<string, int[]> Load(string? json)
    {
        try
        {
            return string.IsNullOrEmpty(json)
                ? new Dictionary<string, int[]>()
                : JsonSerializer.Deserialize<Dictionary<string, int[]>>(json) ?? new Dictionary<string, int[]>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, int[]>();
        }
    }
}
