/*
 * Reports incidents from a vendor's status page, either as Statuspage JSON listing the unresolved
 * incidents or as entries in an RSS or Atom feed, each check comparing the fetched ids with those
 * stored by the previous check. CheckAsync calls ReadStatusPageAsync or ReadFeedAsync, and both go
 * through GetAsync for the HTTP fetch; feed bodies are then parsed by ParseFeed. The ids from each
 * fetch are saved in the watch state under one key and loaded back on the next check as the "seen"
 * set. The first check only records a baseline. Later checks alert on new ids and, for status
 * pages, on ids that have disappeared.
 */
using System.Net;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using NotifyMeWhen;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Checks a vendor's status page for incidents.</summary>
/// <remarks>
/// Two kinds of page, one build.
///
/// Atlassian Statuspage serves machine-readable JSON at a fixed address:
/// /api/v2/incidents/unresolved.json. It lists each open incident with its
/// status and impact level. An incident that appears is reported, and one that
/// drops off the list counts as resolved.
///
/// Anything else is read as an RSS or Atom feed, and each new entry is reported.
/// </remarks>
public sealed class StatusPageRuntime : IWatchRuntime, IDisposable
{
    private const string SeenKey = "statusSeen";
    private const int MaxRemembered = 5000;
    /// <summary>
    /// Depth limit applied by the first XML read in ParseFeed, so a hugely nested body is rejected
    /// before any tree is built.
    /// </summary>
    private const int MaxFeedDepth = 2000;

    private readonly bool _feed;
    private readonly bool _resolved;
    private readonly string _url;
    private readonly HttpClient _http;

    /// <summary>
    /// Id is the key kept in state to tell new items from seen ones; Detail stays empty for feed
    /// entries.
    /// </summary>
    public sealed record Entry(string Id, string Title, string Detail);

    public StatusPageRuntime(WatchConfig config, HttpMessageHandler? handler = null)
    {
        var s = new WatchSettings(config);
        // Only this exact choice text selects feed mode; any other value, including an empty one,
        // means a Statuspage site.
        _feed = s.Str("Source") == "An RSS or Atom feed";
        _url = s.Str("Url");
        // Resolution alerts are on unless the setting turns them off, and they apply only to
        // status pages.
        _resolved = s.Bool("NotifyResolved", true);
        // A caller-supplied handler is not disposed together with the client, so the caller keeps
        // ownership of it; the client built here follows at most five redirects.
        _http = handler is null
            ? new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5
            })
            : new HttpClient(handler, false);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("NotifyMeWhen-Watch/1.0");
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now,
        CancellationToken ct)
    {
        List<Entry> entries;
        try
        {
            // A failed fetch or parse returns an error before the state is written, so the
            // previous seen set is kept for the next check.
            entries = _feed ? await ReadFeedAsync(ct) : await ReadStatusPageAsync(ct);
        }
        catch (WatchCheckException ex) { return WatchCheckResult.Error(ex.Message); }

        var previous = ctx.State.Get(SeenKey);
        var seen = Load(previous);
        // The new seen set replaces the old one before events are built, and only the first 5000
        // ids are stored, so any entries beyond that count are treated as unseen on the next
        // check.
        ctx.State.Set(SeenKey, JsonSerializer.Serialize(entries.Select(e => e.Id).Take(MaxRemembered)));

        var current = _feed ? $"{entries.Count} entries in the feed"
            : entries.Count == 0 ? "No open incidents." : $"{entries.Count} open incident(s)";

        // With no stored state this is the first run: current items become the baseline and
        // nothing is reported.
        if (previous is null)
            return new WatchCheckResult(!_feed && entries.Count > 0 ? "ALERT" : "OK",
                current + " (not reported); watching from now on.");

        var events = new List<WatchEvent>();
        var fresh = entries.Where(e => !seen.Contains(e.Id)).ToList();
        // At most five items get their own alert; for example, 8 fresh items give 5 alerts plus
        // one "3 more new item(s)".
        foreach (var e in fresh.Take(5))
            events.Add(WatchText.Alert(ctx,
                _feed ? "new entry in the feed" : "the vendor reports an incident",
                WatchText.Clip(e.Title, 200), e.Detail));
        if (fresh.Count > 5) events.Add(WatchText.Alert(ctx, $"{fresh.Count - 5} more new item(s)"));

        if (!_feed && _resolved)
        {
            // The status page drops a resolved incident from the unresolved
            // list, and that drop is the resolution.
            var open = entries.Select(e => e.Id).ToHashSet();
            // Counts ids seen last time that are no longer open; e.g. seen {a,b,c} and open {b,d}
            // gives 2 resolved, while d is reported as new above.
            var cleared = seen.Count(id => !open.Contains(id));
            if (cleared > 0)
                events.Add(WatchText.Alert(ctx,
                    $"{cleared} incident(s) on the status page {(cleared == 1 ? "was" : "were")} resolved"));
        }
        // Status-page mode stays ALERT while any incident is open; feed mode always reports OK.
        return new WatchCheckResult(!_feed && entries.Count > 0 ? "ALERT" : "OK", current, events);
    }

    public static List<Entry> ParseFeed(string body, string host)
    {
        XDocument xml;
        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            // This first pass only walks the nodes to check depth, and a second reader then builds
            // the document; both forbid DTDs and resolve no external entities.
            using (var pass = XmlReader.Create(new StringReader(body), settings))
                while (pass.Read())
                    if (pass.Depth > MaxFeedDepth)
                        throw new WatchCheckException(host + " sent a feed that is nested far deeper than any real feed.");
            using var reader = XmlReader.Create(new StringReader(body), settings);
            xml = XDocument.Load(reader);
        }
        catch (XmlException) { throw new WatchCheckException(host + " didn't send an RSS or Atom feed."); }

        var entries = new List<Entry>();
        // Matching on local name accepts RSS items and Atom entries in any namespace.
        foreach (var item in xml.Descendants().Where(x => x.Name.LocalName is "item" or "entry"))
        {
            // The id falls back from guid to id, then the link's href, the link text and finally
            // the title; an item with none of these is skipped, and ids are cut to 300 characters.
            var title = Atom(item, "title");
            var id = Atom(item, "guid");
            if (id.Length == 0) id = Atom(item, "id");
            if (id.Length == 0) id = item.Elements().FirstOrDefault(x => x.Name.LocalName == "link")
                ?.Attribute("href")?.Value ?? Atom(item, "link");
            if (id.Length == 0) id = title;
            if (id.Length > 0) entries.Add(new Entry(id.Length > 300 ? id[..300] : id, title, string.Empty));
        }
        // No items is still valid when an rss, feed or RDF element is present, so an empty feed is
        // not taken for a non-feed page.
        if (entries.Count == 0 && !xml.Descendants().Any(x =>
            x.Name.LocalName is "rss" or "feed" or "RDF"))
            throw new WatchCheckException(host + " didn't send an RSS or Atom feed.");
        return entries;
    }

    /// <summary>
    /// Returns the trimmed text of the first child with that local name, or an empty string when
    /// there is none.
    /// </summary>
    internal static string Atom(XElement e, string name)
        => e.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim() ?? string.Empty;

    private async Task<List<Entry>> ReadStatusPageAsync(CancellationToken ct)
    {
        // Trimming the trailing slash keeps a base URL ending in '/' from producing a double slash
        // before the API path.
        var (json, host) = await GetAsync(_url.TrimEnd('/') + "/api/v2/incidents/unresolved.json", ct);
        using var doc = WatchHttp.ParseJson(json, host);
        var list = new List<Entry>();
        if (doc.RootElement.ValueKind == JsonValueKind.Object &&
            doc.RootElement.TryGetProperty("incidents", out var incidents) &&
            incidents.ValueKind == JsonValueKind.Array)
        {
            foreach (var i in incidents.EnumerateArray())
            {
                var id = WatchHttp.Str(i, "id");
                // Incidents without an id can't be tracked across checks, so they are dropped.
                if (id.Length == 0) continue;
                list.Add(new Entry(id, WatchHttp.Str(i, "name"),
                    "Status: " + WatchHttp.Str(i, "status") + "; impact: " + WatchHttp.Str(i, "impact")));
            }
        }
        else throw new WatchCheckException(host + " doesn't look like a Statuspage.io status page.");
        return list;
    }

    private async Task<List<Entry>> ReadFeedAsync(CancellationToken ct)
    {
        var (body, host) = await GetAsync(_url, ct);
        return ParseFeed(body, host);
    }

    private async Task<(string Body, string Host)> GetAsync(string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        var host = new Uri(url).Host;
        var (status, body, _) = await WatchHttp.SendAsync(_http, request, host, ct, 2000000);
        // A 404 gets its own message because it usually means the address is wrong for the chosen
        // source; any other non-2xx status gives a generic error.
        if (status == HttpStatusCode.NotFound)
            throw new WatchCheckException(_feed ? host + " has no feed at that address."
                : host + " doesn't look like a Statuspage.io status page (no /api/v2/incidents/unresolved.json).");
        if ((int)status < 200 || (int)status >= 300) throw new WatchCheckException($"{host} error {(int)status}.");
        return (Body: body, Host: host);
    }

    /// <summary>
    /// Missing or unreadable stored JSON yields an empty set, and ids are compared ordinally.
    /// </summary>
    private static HashSet<string> Load(string? json)
    {
        try
        {
            if (json is null) return [];
            return JsonSerializer.Deserialize<List<string>>(json)?.ToHashSet(StringComparer.Ordinal) ?? [];
        }
        catch (JsonException) { return []; }
    }

    public void Dispose() => _http.Dispose();
}
