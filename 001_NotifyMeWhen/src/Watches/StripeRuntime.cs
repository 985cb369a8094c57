/*
 * Polls a Stripe account's Events list for one event type and reports events it has not reported
 * before. The constructor reads the watch settings. CheckAsync picks a lower time bound from the
 * stored mark and calls FetchAsync, which pages through /v1/events into Item records. It then
 * drops ids already seen, advances the mark and the seen-id list in the watch state, and builds
 * one alert with an optional per-currency total. The two state keys are shared across checks, so
 * each check depends on what the previous one stored.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches a Stripe account through its Events list, the one place every money and
/// subscription change shows up. A key that can read events is all the watch needs.
///
/// Every page of events since the last high-water mark is read per check; the first
/// run only records that point so an account's history isn't dumped as alerts.
/// </summary>
public sealed class StripeRuntime : IWatchRuntime, IDisposable
{
    /// <summary>
    /// The trailing slash matters because request URLs are built by appending "v1/events" directly.
    /// </summary>
    private const string Host = "https://api.stripe.com/";
    /// <summary>
    /// Under this key the state holds a Unix-seconds mark, written as an invariant-culture integer.
    /// </summary>
    private const string SinceKey = "stripeSince";
    /// <summary>
    /// Under this key the state holds a JSON array of event ids that share the mark's second,
    /// capped at 200.
    /// </summary>
    private const string SeenKey = "stripeSeen";
    private readonly string _mode;
    private readonly string _key;
    private readonly string _eventType;
    private readonly bool _amounts;
    private readonly HttpClient _http;

    public StripeRuntime(WatchConfig config, HttpMessageHandler? handler = null)
    {
        var s = new WatchSettings(config);
        _mode = s.Str("Mode", "A payment succeeds");
        _key = s.Str("Key", "");
        _eventType = StripeWatchType.EventType(_mode);
        _amounts = s.Bool("IncludeAmounts", false);
        // Passing false leaves an injected handler owned by the caller, so Dispose releases only
        // the client.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <inheritdoc />
    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_key) || string.IsNullOrEmpty(_eventType))
            return WatchCheckResult.Error("The API key can't be read on this PC. Open the watch and enter it again.");

        // A missing or unparsable mark counts as a first run.
        var firstRun = !long.TryParse(ctx.State.Get(SinceKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var since);
        // On a first run the query reaches back 24 hours; for example, now = 1,700,086,400 gives a
        // floor of 1,700,000,000.
        var floor = firstRun ? now.AddHours(-24).ToUnixTimeSeconds() : since;

        List<Item> events;
        try { events = await FetchAsync(floor, ct); }
        catch (WatchCheckException ex) { return WatchCheckResult.Error(ex.Message); }

        if (firstRun)
        {
            // The mark is set to now rather than to the newest event, so nothing fetched on this
            // run is ever reported.
            ctx.State.Set(SinceKey, now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            return WatchCheckResult.Ok($"Connected to Stripe. {events.Count} matching event(s) in the last 24 hours (not reported); watching from now on.");
        }

        // Events can share a created second, so everything counted is remembered and
        // only new ids are reported.
        var seen = LoadSeen(ctx);
        var fresh = events.Where(i => i.Created >= since && !seen.Contains(i.Id)).OrderBy(i => i.Created).ToList();
        if (fresh.Count == 0)
            return WatchCheckResult.Ok("No new events.");

        // The ids at the newest second are stored so the next check can skip them if the same
        // second comes back.
        var newest = fresh.Max(i => i.Created);
        var newestIds = fresh.Where(i => i.Created == newest).Select(i => i.Id).ToList();
        // If nothing advanced past the old mark, the previously seen ids stay in the list;
        // otherwise they would be reported again.
        if (newest == since)
            newestIds.AddRange(seen);
        ctx.State.Set(SinceKey, newest.ToString(CultureInfo.InvariantCulture));
        ctx.State.Set(SeenKey, JsonSerializer.Serialize(newestIds.Distinct().Take(200)));

        var lines = new List<string> { $"Event: {_eventType}" };
        if (_amounts)
        {
            // Zero amounts are left out. Sums are converted from minor units: USD events of 1250
            // and 750 give 2000 / 100 = 20.00 USD, while 500 JPY divides by 1 and gives 500.00
            // JPY.
            var totals = fresh.Where(i => i.Amount > 0)
                .GroupBy(i => i.Currency.ToUpperInvariant())
                .Select(g => $"{g.Sum(i => i.Amount) / MinorUnits(g.Key):N2} {g.Key}").ToList();
            if (totals.Count > 0) lines.Add("Total: " + string.Join(", ", totals));
        }
        var change = $"{fresh.Count} new event(s)";
        var ev = WatchText.Alert(ctx, $"{fresh.Count} x {_mode.ToLowerInvariant()}", lines);
        // The two routine modes return Ok with the event attached; every other mode is returned as
        // an Alert.
        return _mode is "A payment succeeds" or "A subscription starts"
            ? WatchCheckResult.Ok(change, [ev])
            : WatchCheckResult.Alert(change, [ev]);
    }

    /// <summary>Zero-decimal currencies that carry no minor unit.</summary>
    private static readonly HashSet<string> ZeroDecimal = new(StringComparer.OrdinalIgnoreCase)
    {
        "bif", "clp", "djf", "gnf", "jpy", "kmf", "krw", "mga", "pyg", "rwf", "ugx", "vnd", "vuv", "xaf", "xof", "xpf",
    };

    /// <summary>How many minor units make one major unit for a currency.</summary>
    internal static decimal MinorUnits(string currency) =>
        ZeroDecimal.Contains(currency) ? 1m : 100m;

    /// <summary>
    /// A missing or corrupt seen list becomes an empty set, so the check goes on without it.
    /// </summary>
    private static HashSet<string> LoadSeen(WatchContext ctx)
    {
        try
        {
            var raw = ctx.State.Get(SeenKey);
            return raw is null ? [] : JsonSerializer.Deserialize<List<string>>(raw)?.ToHashSet() ?? [];
        }
        catch (JsonException) { return []; }
    }

    private async Task<List<Item>> FetchAsync(long createdAfter, CancellationToken ct)
    {
        var list = new List<Item>();
        string? startingAfter = null;
        while (true)
        {
            // Up to 100 events per page; pages arrive newest first, so paging goes on until Stripe
            // reports no more, or older events would be passed by the mark unread.
            var url = $"{Host}v1/events?limit=100&types[]={Uri.EscapeDataString(_eventType)}&created[gt]={createdAfter.ToString(CultureInfo.InvariantCulture)}";
            // After the first page, the last id read becomes the cursor for the next request.
            if (startingAfter is not null) url += "&starting_after=" + Uri.EscapeDataString(startingAfter);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
            var (code, body, _) = await WatchHttp.SendAsync(_http, request, "Stripe", ct);
            // 401, 403 and 429 each get a specific message; any other non-2xx status gets a
            // generic one. Each is thrown and turned into an error result by CheckAsync.
            if ((int)code == 401) throw new WatchCheckException("Stripe didn't accept the key (it may be wrong or revoked).");
            if ((int)code == 403) throw new WatchCheckException("The key isn't allowed to read events. Give the restricted key read access to Events.");
            if ((int)code == 429) throw new WatchCheckException("Stripe is limiting requests; try a longer check interval.");
            if ((int)code is < 200 or >= 300) throw new WatchCheckException($"Stripe error {(int)code}.");

            using var doc = WatchHttp.ParseJson(body, "Stripe");
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Array)
                throw new WatchCheckException("Stripe sent an answer that isn't a list of events.");

            // The cursor is reset for each page, so a page that yields no id ends the loop instead
            // of refetching the same page.
            startingAfter = null;
            foreach (var ev in data.EnumerateArray())
            {
                var id = WatchHttp.Str(ev, "id");
                // Events without an id are skipped and never become the cursor.
                if (id.Length == 0) continue;
                startingAfter = id;
                long amount = 0;
                var currency = string.Empty;
                if (ev.ValueKind == JsonValueKind.Object && ev.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
                    && d.TryGetProperty("object", out var obj) && obj.ValueKind == JsonValueKind.Object)
                {
                    // Refund mode reads amount_refunded, and other modes read amount_received.
                    // When the chosen field gives 0, "amount" is used instead.
                    amount = _mode == "A payment is refunded" ? WatchHttp.Long(obj, "amount_refunded") : WatchHttp.Long(obj, "amount_received");
                    if (amount == 0) amount = WatchHttp.Long(obj, "amount");
                    currency = WatchHttp.Str(obj, "currency");
                }
                list.Add(new Item(id, WatchHttp.Long(ev, "created"), amount, currency));
            }
            // Paging continues only while has_more is literally true and this page produced a
            // cursor.
            if (!(doc.RootElement.TryGetProperty("has_more", out var more) && more.ValueKind == JsonValueKind.True) || startingAfter is null)
                break;
        }
        return list;
    }

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Created is in Unix seconds; Amount is in the currency's minor units, or 0 when unknown.
    /// </summary>
    private sealed record Item(string Id, long Created, long Amount, string Currency);
}
