using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NotifyMeWhen.Monitoring;
using WatchConfig = NotifyMeWhen.Monitoring.WatchConfig;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches the US National Weather Service's active alerts (api.weather.gov) for one point,
/// emailing new alerts at or above the chosen severity. Identifiers already reported are
/// remembered until a day after the alert expires, and an update of a reported alert is
/// emailed only when the watch asks for updates.
/// </summary>
public sealed class WeatherRuntime : IWatchRuntime, IDisposable
{
    public const string Host = "api.weather.gov";

    /// <summary>Remembered identifiers, so the state stays small.</summary>
    public const int MaxSeen = 200;

    /// <summary>Alerts examined per check.</summary>
    public const int MaxFeatures = 500;

    /// <summary>Alerts named in one email.</summary>
    public const int MaxEmailed = 5;

    private const string SeenKey = "weatherSeen";

    private readonly HttpClient _http;
    private readonly string _url = string.Empty;
    private readonly List<string> _filters = [];
    private readonly string? _error;
    private readonly int _minRank;
    private readonly bool _updates;
    private readonly TimeZoneInfo _zone;

    public WeatherRuntime(WatchConfig config, HttpMessageHandler? handler = null,
        TimeZoneInfo? zone = null)
    {
        var s = new WatchSettings(config);
        _http = BoundedHttp.CreateClient(handler);
        _zone = zone ?? TimeZoneInfo.Local;

        _updates = s.Bool("ReportUpdates");

        // Minor and Unknown are deliberately not on offer
        var pick = s.ChoiceIndex("MinSeverity", WeatherWatchType.Severities);
        // No stored choice falls back to rank 2, Severe; a stored choice at index i maps to rank i
        // + 1, so index 0 is Moderate and Minor and Unknown can never be the threshold.
        _minRank = pick < 0 ? 2 : pick + 1;   // Severe

        _error = WeatherPoint.TryParse(s.Str("Latitude"), s.Str("Longitude"),
            out var lat, out var lon);
        _error ??= WeatherWatchType.ParseFilters(s.Str("EventFilter"), out _filters);

        if (_error is null)
        {
            _url = $"https://{Host}/alerts/active?point="
                   + $"{WeatherPoint.Format(lat)},{WeatherPoint.Format(lon)}";
        }
    }

    /// <summary>Moderate 1, Severe 2, Extreme 3, anything else 0.</summary>
    public static int Rank(string severity) => severity.ToLowerInvariant() switch
    {
        "extreme" => 3,
        "severe" => 2,
        "moderate" => 1,
        _ => 0,
    };

    /// <summary>
    /// An identifier reduced to the part after its last "/alerts/", cut to at most
    /// <see cref="MaxSeen"/> characters.
    /// </summary>
    public static string NormalizeId(string id)
    {
        var normalized = (id ?? string.Empty).Trim();
        var cut = normalized.LastIndexOf("/alerts/", StringComparison.OrdinalIgnoreCase);
        // Keeps a full URL and a bare identifier for the same alert equal, so an id and the
        // references that point to it compare as the same key.
        if (cut >= 0) normalized = normalized[(cut + "/alerts/".Length)..];

        // Empty or null input yields an empty string, which callers treat as having no identifier.
        return normalized.Length <= MaxSeen ? normalized : normalized[..MaxSeen];
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now,
        CancellationToken ct)
    {
        // A setup error is reported on every check without any request being sent.
        if (_error is not null) return WatchCheckResult.Error(_error);

        List<Alert> alerts;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _url);
            request.Headers.UserAgent.ParseAdd("NotifyMeWhen-Watch/1.0 (SOLMEVIO)");
            request.Headers.Accept.ParseAdd("application/geo+json");
            // The answer is capped at 2,000,000 bytes and 30 seconds by BoundedHttp.
            var answer = await BoundedHttp.SendAsync(_http, request, Host, ct, 2000000,
                TimeSpan.FromSeconds(30));

            var code = (int)answer.Status;
            // 400 and 404 are treated as the point being rejected, so they get a location-specific
            // message instead of the generic one.
            if (code is 400 or 404)
            {
                return WatchCheckResult.Error($"The National Weather Service only covers the "
                    + $"United States, and it didn't accept this location (HTTP {code}). "
                    + "Check the latitude and longitude.");
            }

            if (code == 429)
            {
                var wait = answer.RetryAfterSeconds is { } s
                    ? $"; try again in {WatchText.Duration(TimeSpan.FromSeconds(s))}" : string.Empty;
                return WatchCheckResult.Error("The National Weather Service asked us to slow down"
                    + $" (HTTP 429){wait}. This watch tries again at the next check.");
            }

            if (code >= 500)
            {
                return WatchCheckResult.Error("The National Weather Service is having trouble"
                                              + $" (HTTP {code}). This watch tries again at the next check.");
            }

            if (!answer.IsSuccess) return WatchCheckResult.Error($"The National Weather Service answered HTTP {code}.");

            alerts = Parse(answer.Body, now);
        }
        catch (WatchCheckException ex) { return WatchCheckResult.Error(ex.Message); }

        // Identifiers reported before are skipped, and an update of a reported alert is not
        // sent again unless the watch asks for updates.
        var seen = LoadSeen(ctx, now);
        var fresh = new List<Alert>();

        foreach (var alert in alerts)
        {
            // Known identifiers are skipped, but their forget time is left as stored, so it is not
            // pushed later on every check.
            if (seen.ContainsKey(alert.Id)) continue;

            // An update is held back only when one of its references was already reported; an
            // update to something never seen still goes out as new.
            var isDuplicate = alert.IsUpdate && !_updates
                              && alert.References.Any(seen.ContainsKey);
            if (!isDuplicate) fresh.Add(alert);

            // Remembered until a day after it expires, or three days when it has no expiry
            seen[alert.Id] = (alert.Expires ?? now.AddDays(2)).AddDays(1).ToUnixTimeSeconds();
        }

        // A test check reads the remembered identifiers but never writes them, so testing does not
        // stop the real check from emailing the same alerts.
        if (!ctx.IsTest) SaveSeen(ctx, seen);

        var count = alerts.Count;
        // Ordering is stable, so among equal ranks the first alert in the service's order is named
        // as worst.
        var worst = alerts.OrderByDescending(a => a.Rank).FirstOrDefault();
        var message = count == 0
            ? "No alerts in force for this place."
            : $"{count} alert(s) in force (worst: {worst!.Event}, {worst.Severity}); " +
              $"{fresh.Count} new.";

        // Any alert in force makes the result an Alert, even when nothing is new and no email is
        // attached.
        return count > 0
            ? WatchCheckResult.Alert(message, fresh.Count > 0 ? [Email(ctx, fresh)] : null)
            : WatchCheckResult.Ok(message);
    }

    private List<Alert> Parse(string body, DateTimeOffset now)
    {
        using var document = WatchHttp.ParseJson(body, Host);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("features", out var features)
            || features.ValueKind != JsonValueKind.Array)
        {
            throw new WatchCheckException("api.weather.gov didn't send a list of alerts.");
        }

        var result = new List<Alert>();

        // Only the first MaxFeatures are examined, so alerts beyond that are never reported or
        // remembered.
        foreach (var feature in features.EnumerateArray().Take(MaxFeatures))
        {
            if (feature.ValueKind != JsonValueKind.Object
                || !feature.TryGetProperty("properties", out var p)
                || p.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Only actual alerts; any other stated status is left out
            var status = WatchHttp.Str(p, "status");
            // An absent status is accepted; only a stated non-Actual status is dropped.
            if (status.Length > 0 && !status.Equals("Actual", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A cancellation ends an alert rather than raising one
            var messageType = WatchHttp.Str(p, "messageType");
            if (messageType.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) continue;

            var severity = WatchHttp.Str(p, "severity");
            var rank = Rank(severity);
            // Unknown or missing severities rank 0 and therefore always fall below the threshold,
            // which is at least 1.
            if (rank < _minRank) continue;

            var eventName = WatchText.Clip(WatchHttp.Str(p, "event"), 80);
            // Filters match as case-insensitive substrings of the clipped event name; no filters
            // means every event passes.
            if (_filters.Count > 0
                && !_filters.Any(f => eventName.Contains(f, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Left out when the service gives no date, rather than taken as expired
            DateTimeOffset? expires = default;
            // The first field that parses wins, so a present but unreadable "expires" falls
            // through to "ends".
            foreach (var name in new[] { "expires", "ends" })
            {
                // A date without an offset is read as UTC rather than local time.
                if (DateTimeOffset.TryParse(WatchHttp.Str(p, name),
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    expires = parsed;
                    break;
                }
            }

            // One that is no longer in force must not reach the email
            if (expires.HasValue && expires.Value <= now) continue;

            // An expiry far ahead is capped at 60 days, so the identifier is forgotten in time
            if (expires.HasValue && expires.Value > now.AddDays(60)) expires = now.AddDays(60);

            var area = WatchHttp.Str(p, "areaDesc");
            var headline = WatchHttp.Str(p, "headline");

            // The alert's identifier, else the feature's, else a hash of what the alert says
            var id = NormalizeId(WatchHttp.Str(p, "id"));
            // The alert's own id is preferred because references name other alerts by that same
            // form, so matching depends on both passing through NormalizeId.
            if (id.Length == 0) id = NormalizeId(WatchHttp.Str(feature, "id"));
            if (id.Length == 0)
            {
                // With no identifier at all, the hash of event, area and sent time keeps the same
                // alert recognised between checks; 24 hex characters are 96 bits of the SHA-256.
                id = "h:" + Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes($"{eventName}|{area}|{WatchHttp.Str(p, "sent")}")))[..24];
            }

            // What this replaces; the last piece of each is what an alert is remembered by
            var references = new List<string>();
            if (p.TryGetProperty("references", out var refs) && refs.ValueKind == JsonValueKind.Array)
            {
                // Each reference may contribute both its @id and its identifier, so a matching
                // reference hits under either form.
                foreach (var r in refs.EnumerateArray().Take(50))
                {
                    foreach (var name in new[] { "@id", "identifier" })
                    {
                        var u = NormalizeId(WatchHttp.Str(r, name));
                        if (u.Length > 0) references.Add(u);
                    }
                }
            }

            result.Add(new Alert(id, eventName.Length == 0 ? "Weather alert" : eventName,
                severity.Length == 0 ? "Unknown" : WatchText.Clip(severity, 20), rank,
                WatchText.Clip(area, 300), WatchText.Clip(headline, 300), expires,
                messageType.Equals("Update", StringComparison.OrdinalIgnoreCase), references));
        }

        return result;
    }

    private WatchEvent Email(WatchContext ctx, List<Alert> fresh)
    {
        // Null expiries sort first among equal ranks.
        var ordered = fresh.OrderByDescending(a => a.Rank)
            .ThenBy(a => a.Expires).ToList();
        var worst = ordered[0];

        var subject = ordered.Count == 1
            ? $"{(worst.IsUpdate ? "UPDATE: " : string.Empty)}{worst.Event} ({worst.Severity})"
            : $"{ordered.Count} weather alerts, the worst is {worst.Severity}";

        var lines = new List<string>();
        foreach (var a in ordered.Take(MaxEmailed))
        {
            if (lines.Count > 0) lines.Add("----");
            lines.Add($"Event: {a.Event}{(a.IsUpdate ? " (updated)" : string.Empty)}");
            lines.Add($"Severity: {a.Severity}");
            if (a.Area.Length > 0) lines.Add($"Area: {a.Area}");
            if (a.Headline.Length > 0) lines.Add($"Headline: {a.Headline}");
            if (a.Expires is { } exp)
            {
                lines.Add("In effect until: "
                    + TimeZoneInfo.ConvertTime(exp, _zone)
                        .ToString("yyyy-MM-dd HH:mm zzz", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // The count covers every fresh alert, even though only MaxEmailed are described.
        if (ordered.Count > MaxEmailed) lines.Add($"...and {ordered.Count - MaxEmailed} more");

        lines.Add("Source: US National Weather Service (api.weather.gov)");

        return WatchText.Alert(ctx, subject, lines);
    }

    /// <summary>Remembered identifiers with the Unix time at which each is forgotten.</summary>
    private static Dictionary<string, long> LoadSeen(WatchContext ctx, DateTimeOffset now)
    {
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        try
        {
            var json = ctx.State.Get(SeenKey);
            if (json is { Length: > 0 })
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, long>>(json)
                             ?? new Dictionary<string, long>();
                var at = now.ToUnixTimeSeconds();
                // Reading at most twice MaxSeen entries bounds the work on a state that has grown
                // too large; expired entries are dropped here, so they never reach SaveSeen.
                foreach (var (key, until) in stored.Take(MaxSeen * 2))
                {
                    if (until >= at) result[key] = until;
                }
            }
        }
        catch (JsonException) { }  // an unreadable state just starts again

        return result;
    }

    private static void SaveSeen(WatchContext ctx, Dictionary<string, long> seen)
    {
        // When over the limit, the identifiers forgotten last are kept, which favours long-lived
        // alerts over ones about to expire anyway.
        var keep = seen.Count <= MaxSeen
            ? seen
            : seen.OrderByDescending(kv => kv.Value).Take(MaxSeen)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        ctx.State.Set(SeenKey, JsonSerializer.Serialize(keep));
    }

    public void Dispose() => _http.Dispose();

    private sealed record Alert(string Id, string Event, string Severity, int Rank, string Area,
        string Headline, DateTimeOffset? Expires, bool IsUpdate, List<string> References);
}
