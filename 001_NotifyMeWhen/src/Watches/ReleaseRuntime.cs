/*
 * Checks one NuGet package or GitHub repository for new releases and reports them as watch
 * results. CheckAsync picks a fetcher from the configured source. Both fetchers go through
 * GetAsync, which turns network, status and parse failures into ReleaseException, so they become
 * an error result rather than a thrown exception. Each fetcher returns releases oldest first, and
 * CheckAsync relies on that order to pick the newest release and to trim the stored keys. The keys
 * of every fetched release are kept in the watch state as one JSON list; when that entry is
 * absent, the check is the first one and only records them.
 */
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Tells you when a project ships. For a NuGet package it asks NuGet's flat
/// container index (public, no API key). For a
/// GitHub repository it lists the published releases. The first successful
/// look records the ones already out, so only releases that appear later
/// alert.
/// </summary>
public sealed class ReleaseRuntime : IWatchRuntime, IDisposable
{
    const string SeenKey = "releaseSeen";
    /// <summary>
    /// Caps the stored key list so the state entry stays bounded; the trim in CheckAsync keeps only
    /// the newest 20,000 keys.
    /// </summary>
    const int MaxRemembered = 20_000;

    private readonly bool _nuget;
    private readonly string _package;
    private readonly string _repo;
    private readonly bool _prerelease;
    private readonly HttpClient _http;

    public ReleaseRuntime(WatchConfig config, HttpMessageHandler? handler = null)
    {
        var cfg = new WatchSettings(config);
        // Any other Source value selects GitHub, while a missing one takes the default and so
        // selects NuGet.
        _nuget = cfg.Str("Source", "A NuGet package gets a new version") == "A NuGet package gets a new version";
        _package = cfg.Str("Package", "");
        _repo = cfg.Str("Repo", "");
        _prerelease = cfg.Bool("IncludePrerelease", false);

        // A supplied handler is left undisposed so the caller keeps ownership of it; Dispose
        // releases only the client.
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("NotifyMeWhen-Watch/1.0");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        List<Release> all;
        try
        {
            all = _nuget ? await NuGetAsync(ct) : await GitHubAsync(ct);
        }
        catch (ReleaseException e)
        {
            return WatchCheckResult.Error(e.Message);
        }

        var what = _nuget ? _package : _repo;
        // Prereleases are filtered only for the headline and alerts. The stored keys below come
        // from all, so a prerelease recorded while excluded will not alert if IncludePrerelease is
        // turned on later.
        var candidates = all.Where(r => _prerelease || !r.IsPrerelease).ToList();
        var newest = candidates.LastOrDefault();
        var headline = newest == null
            ? $"No releases of {what} found."
            : $"Latest {(_nuget ? "version" : "release")}: {newest.Label}";

        var saved = ctx.State.Get(SeenKey);
        var seen = Load(saved);
        // The list runs oldest first, so a trimmed list keeps the newest keys.
        ctx.State.Set(SeenKey, JsonSerializer.Serialize(
            all.Select(r => r.Key).TakeLast(MaxRemembered)));

        // saved is null only when the key has never been written, so the first check records and
        // returns without alerting. A corrupt entry instead loads as an empty set, which makes
        // every candidate look new.
        if (saved == null)
            return WatchCheckResult.Ok(headline + ". Watching for newer ones.");

        var fresh = candidates.Where(r => !seen.Contains(r.Key)).ToList();
        if (fresh.Count == 0) return WatchCheckResult.Ok(headline);

        // Several new releases are listed through WatchText.Capped with a limit of 5; for example,
        // three new versions give the title "3 new releases of X".
        var detail = fresh.Count == 1
            ? new List<string> { $"{what}: {fresh[0].Label}" }
            : new List<string>(WatchText.Capped(fresh.Select(r => $"{what}: {r.Label}").ToList(), 5));

        return WatchCheckResult.Alert(headline, new List<WatchEvent>
        {
            WatchText.Alert(ctx,
                fresh.Count == 1 ? $"{what} {fresh[0].Label} was released" : $"{fresh.Count} new releases of {what}",
                detail),
        });
    }

    private static HashSet<string> Load(string? json)
    {
        if (json == null) return new HashSet<string>();
        // Ordinal comparison makes keys match exactly and case-sensitively.
        try { return JsonSerializer.Deserialize<List<string>>(json)?.ToHashSet(StringComparer.Ordinal) ?? new(); }
        catch (JsonException) { return new HashSet<string>(); }
    }

    /// <summary>Every version NuGet publishes, oldest first.</summary>
    private async Task<List<Release>> NuGetAsync(CancellationToken ct)
    {
        // The flat container path uses the lowercased id, so "Newtonsoft.Json" is requested as
        // newtonsoft.json.
        var url = $"https://api.nuget.org/v3-flatcontainer/{Uri.EscapeDataString(_package.ToLowerInvariant())}/index.json";
        using var json  = await GetAsync(url, ct, $"NuGet has no package named '{_package}'.");
        var versions = new List<Release>();
        if (json.RootElement.TryGetProperty("versions", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var v in list.EnumerateArray())
            {
                var raw = v.GetString();
                if (!string.IsNullOrEmpty(raw))
                    versions.Add(new Release(raw, raw, raw.Contains('-')));
            }
        return versions;
    }

    /// <summary>The project's releases, oldest first. Drafts aren't shipped.</summary>
    private async Task<List<Release>> GitHubAsync(CancellationToken ct)
    {
        // Only the first page of up to 30 releases, drafts included, is read, so older releases
        // past that page are never seen.
        var url = $"https://api.github.com/repos/{_repo}/releases?per_page=30";
        using var json = await GetAsync(url, ct, $"GitHub has no public project '{_repo}'.");
        var releases = new List<Release>();
        if (json.RootElement.ValueKind == JsonValueKind.Array)
            foreach (var r in json.RootElement.EnumerateArray())
            {
                if (r.TryGetProperty("draft", out var draft) && draft.ValueKind == JsonValueKind.True) continue;
                var tag   = r.TryGetProperty("tag_name", out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString() ?? "" : "";
                var name  = r.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString() ?? "" : "";
                // A release without a tag is skipped, since the tag is its stored key.
                if (tag.Length == 0) continue;
                var pre = r.TryGetProperty("prerelease", out var p) && p.ValueKind == JsonValueKind.True;
                // The name is added only when it differs from the tag: tag v1.2 with name "Spring
                // update" gives "v1.2 (Spring update)", while the name "V1.2" gives just "v1.2".
                var label = name.Length > 0 && !name.Equals(tag, StringComparison.OrdinalIgnoreCase)
                    ? $"{tag} ({WatchText.Clip(name, 60)})" : tag;
                releases.Add(new Release(tag, label, pre));
            }
        // GitHub answers newest first; everything downstream reads oldest first.
        releases.Reverse();
        return releases;
    }

    private async Task<JsonDocument> GetAsync(string url, CancellationToken ct, string notFound)
    {
        HttpResponseMessage response;
        try { response = await _http.GetAsync(url, ct); }
        catch (HttpRequestException e)
        {
            // The inner exception's message is used when present, since it is usually the more
            // specific one.
            throw new ReleaseException($"Can't reach {new Uri(url).Host}: " + (e.InnerException?.Message ?? e.Message));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request comes from the 30-second client timeout;
            // one the caller requested propagates unchanged.
            throw new ReleaseException($"{new Uri(url).Host} didn't answer in time.");
        }

        // The response is disposed on every exit, including the throws below.
        using (response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                throw new ReleaseException(notFound);
            // Both 403 and 429 are reported as request limiting.
            if (response.StatusCode is System.Net.HttpStatusCode.Forbidden
                                    or System.Net.HttpStatusCode.TooManyRequests)
                throw new ReleaseException(new Uri(url).Host + " is limiting requests from this network. Try a longer check interval.");
            if (!response.IsSuccessStatusCode)
                throw new ReleaseException($"{new Uri(url).Host} error {(int)response.StatusCode}.");

            var body = await response.Content.ReadAsStringAsync(ct);
            try { return JsonDocument.Parse(body); }
            catch (JsonException) { throw new ReleaseException(new Uri(url).Host + " sent an answer that isn't JSON."); }
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed record Release(string Key, string Label, bool IsPrerelease);

    private sealed class ReleaseException : Exception
    {
        public ReleaseException(string message) : base(message) { }
    }
}
