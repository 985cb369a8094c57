/*
 * Polls the Azure DevOps REST API and reduces each answer to a list of Item records. CheckAsync
 * runs the fetcher for the configured mode, and each fetcher calls JsonAsync, which adds the token
 * header and turns refusals and bad statuses into WatchCheckException. CheckAsync then compares
 * the listed ids with those saved in watch state under SeenKey. It overwrites that saved list on
 * every real check, so only ids absent from the previous check's list are reported.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The Azure DevOps check, signed in with a personal access token: finished pipeline runs, bugs
/// assigned to the token's user, or active pull requests waiting on the user's vote. The first
/// successful check records what is already there; later checks report only what is new.
/// </summary>
public sealed class AzureDevOpsRuntime : IWatchRuntime, IDisposable
{
    /// <summary>
    /// Every organization address is built on this base by Org.
    /// </summary>
    public const string Host = "https://dev.azure.com/";
    /// <summary>
    /// The watch-state key holds a JSON array of the ids listed by the previous real check.
    /// </summary>
    private const string SeenKey = "adoSeen";
    /// <summary>
    /// Appended to every request address.
    /// </summary>
    private const string Api = "api-version=7.1";

    private readonly HttpClient _http;
    private readonly string _mode, _org, _project, _pat, _branch, _nameContains;
    private readonly bool _details;

    public AzureDevOpsRuntime(WatchConfig config, HttpMessageHandler? handler)
    {
        var s = new WatchSettings(config);
        // Unknown mode values fall through to the build fetcher in CheckAsync's switch.
        _mode = s.Str("Mode", AzureDevOpsWatchType.ModeBuildFails);
        _org = s.Str("Organization");
        _project = s.Str("Project");
        _pat = s.Str("Pat");
        _branch = s.Str("Branch");
        _nameContains = s.Str("NameContains");
        _details = s.Bool("IncludeDetails", false);
        _http = BoundedHttp.CreateClient(handler);
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // An empty token stops the check before any request is sent.
        if (_pat.Length == 0)
            return WatchCheckResult.Error("The personal access token can't be read on this PC. Open the watch and enter it again.");

        List<Item> items;
        try
        {
            // Both build modes, and any unrecognised mode, use BuildsAsync. ModeBuildDone only
            // changes which runs are reportable.
            items = _mode switch
            {
                AzureDevOpsWatchType.ModeBug => await BugsAsync(ct),
                AzureDevOpsWatchType.ModePr => await PullRequestsAsync(ct),
                _ => await BuildsAsync(ct),
            };
        }
        catch (WatchCheckException ex)
        {
            // Only WatchCheckException becomes an error result here; any other exception leaves
            // CheckAsync.
            return WatchCheckResult.Error(ex.Message);
        }

        // The old saved value is read before it is overwritten, so comparisons use the previous
        // check's list.
        var saved = ctx.State.Get(SeenKey);
        var seen = Load(saved);
        // All listed ids are saved, reportable or not, without duplicates and capped at the first
        // 500. Test runs leave the saved list untouched.
        if (!ctx.IsTest) ctx.State.Set(SeenKey, JsonSerializer.Serialize(items.Select(i => i.Id).Distinct().Take(500)));
        var wanted = items.Where(i => i.Reportable).ToList();
        // No saved value yet means this is the baseline check: everything listed is taken as
        // already known. A saved value that isn't valid JSON loads as an empty set instead, so
        // everything reportable then counts as new.
        if (saved is null)
            return WatchCheckResult.Ok($"Connected. {wanted.Count} already there (not reported); watching from now on.");

        // For example, if the last check listed ids 10 and 11 and this one lists 10, 11 and 12,
        // only 12 is fresh.
        var fresh = wanted.Where(i => !seen.Contains(i.Id)).ToList();
        if (fresh.Count == 0) return WatchCheckResult.Ok($"Nothing new ({wanted.Count} listed).");

        // Titles appear only with IncludeDetails, passed through WatchText.Capped with a limit of
        // 5.
        var lines = _details ? WatchText.Capped(fresh.Select(i => i.Title).ToList(), 5).ToList() : [];
        var what = _mode switch
        {
            AzureDevOpsWatchType.ModeBug => $"{fresh.Count} bug(s) assigned to you",
            AzureDevOpsWatchType.ModePr => $"{fresh.Count} pull request(s) need your review",
            AzureDevOpsWatchType.ModeBuildDone => $"{fresh.Count} pipeline run(s) finished",
            _ => $"{fresh.Count} pipeline run(s) failed",
        };
        // A single event covers all fresh items, however many there are.
        var events = new List<WatchEvent> { WatchText.Alert(ctx, what, lines) };
        // A run finishing is news, not a problem.
        return _mode == AzureDevOpsWatchType.ModeBuildDone ? WatchCheckResult.Ok(what, events) : WatchCheckResult.Alert(what, events);
    }

    /// <summary>Id, title and whether the mode reports it; every listed id is remembered.</summary>
    internal sealed record Item(string Id, string Title, bool Reportable);

    /// <summary>
    /// The project name is escaped so spaces and other reserved characters fit in a path segment.
    /// </summary>
    private string Project => Uri.EscapeDataString(_project);
    /// <summary>
    /// Ends with a slash, so API paths are appended directly.
    /// </summary>
    private string Org => $"{Host}{Uri.EscapeDataString(_org)}/";

    private async Task<List<Item>> BuildsAsync(CancellationToken ct)
    {
        // Asks for the 50 most recently finished completed runs. A branch "main" becomes
        // branchName=refs%2Fheads%2Fmain.
        var url = $"{Org}{Project}/_apis/build/builds?statusFilter=completed&queryOrder=finishTimeDescending&$top=50&{Api}"
                  + (_branch.Length > 0 ? "&branchName=" + Uri.EscapeDataString("refs/heads/" + _branch) : string.Empty);
        using var doc = await JsonAsync(url, null, ct);
        // In ModeBuildDone every run is reportable; otherwise only failed runs are.
        return ParseBuilds(doc.RootElement, _mode == AzureDevOpsWatchType.ModeBuildDone, _nameContains);
    }

    /// <summary>Completed runs whose pipeline name contains the text; failed ones are reportable, or all of them.</summary>
    internal static List<Item> ParseBuilds(JsonElement root, bool anyResult, string nameContains) =>
        Values(root)
            .Select(b => (Id: Id(b, "id"), Name: WatchHttp.Str(Child(b, "definition"), "name"), Number: WatchHttp.Str(b, "buildNumber"), Result: WatchHttp.Str(b, "result")))
            .Where(b => b.Id.Length > 0 && (nameContains.Length == 0 || b.Name.Contains(nameContains, StringComparison.OrdinalIgnoreCase)))
            .Select(b => new Item(b.Id, $"{b.Name} {b.Number}: {b.Result}", anyResult || b.Result.Equals("failed", StringComparison.OrdinalIgnoreCase)))
            .ToList();

    private async Task<List<Item>> BugsAsync(CancellationToken ct)
    {
        // Sending a body makes JsonAsync use POST, which the WIQL endpoint requires.
        var wiql = JsonSerializer.Serialize(new
        {
            query = "SELECT [System.Id] FROM WorkItems WHERE [System.WorkItemType] = 'Bug' AND [System.AssignedTo] = @Me " +
                    "AND [System.State] NOT IN ('Closed', 'Done', 'Resolved', 'Removed') ORDER BY [System.ChangedDate] DESC",
        });
        List<string> ids;
        // With no project set, the query runs at organization level across all projects. The
        // result is capped at 200.
        using (var doc = await JsonAsync($"{Org}{(_project.Length > 0 ? Project + "/" : string.Empty)}_apis/wit/wiql?$top=200&{Api}", wiql, ct))
        {
            // Any answer without a workItems array yields no ids rather than an error.
            ids = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("workItems", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(w => Id(w, "id")).Where(id => id.Length > 0).ToList()
                : [];
        }
        var titles = new Dictionary<string, string>();
        // A second request fetches titles, only when details are wanted, for at most the first 200
        // ids.
        if (_details && ids.Count > 0)
        {
            using var doc = await JsonAsync($"{Org}_apis/wit/workitems?ids={string.Join(",", ids.Take(200))}&fields=System.Title&{Api}", null, ct);
            foreach (var w in Values(doc.RootElement)) titles[Id(w, "id")] = WatchHttp.Str(Child(w, "fields"), "System.Title");
        }
        // Every open bug is reportable. A bug whose title wasn't fetched gets an empty title after
        // the colon.
        return ids.Select(id => new Item(id, $"Bug {id}: {titles.GetValueOrDefault(id, "")}", true)).ToList();
    }

    private async Task<List<Item>> PullRequestsAsync(CancellationToken ct)
    {
        string me;
        // connectionData names the user that the token belongs to, and that id filters the
        // reviewers.
        using (var who = await JsonAsync($"{Org}_apis/connectionData", null, ct))
            me = WatchHttp.Str(Child(who.RootElement, "authenticatedUser"), "id");
        if (me.Length == 0) throw new WatchCheckException("Azure DevOps didn't say whose token this is.");
        // Asks for up to 100 active pull requests that list this user as a reviewer.
        using var doc = await JsonAsync($"{Org}{Project}/_apis/git/pullrequests?searchCriteria.status=active&searchCriteria.reviewerId={Uri.EscapeDataString(me)}&$top=100&{Api}", null, ct);
        return ParsePullRequests(doc.RootElement, me);
    }

    /// <summary>Active pull requests; reportable while the user is a reviewer who hasn't voted.</summary>
    internal static List<Item> ParsePullRequests(JsonElement root, string me) =>
        Values(root).Select(pr => new Item(Id(pr, "pullRequestId"), $"PR {Id(pr, "pullRequestId")}: {WatchHttp.Str(pr, "title")}",
                Child(pr, "reviewers") is { ValueKind: JsonValueKind.Array } reviewers
                && reviewers.EnumerateArray().Any(r => WatchHttp.Str(r, "id").Equals(me, StringComparison.OrdinalIgnoreCase) && WatchHttp.Long(r, "vote") == 0)))
            .Where(i => i.Id.Length > 0).ToList();

    private async Task<JsonDocument> JsonAsync(string url, string? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, url);
        // Basic authentication with an empty user name and the token as the password.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + _pat)));
        request.Headers.Accept.ParseAdd("application/json");
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // The call goes through BoundedHttp with 4,000,000 and a 45-second span as its limits.
        var answer = await BoundedHttp.SendAsync(_http, request, "Azure DevOps", ct, 4_000_000, TimeSpan.FromSeconds(45));
        var code = (int)answer.Status;
        // A token Azure DevOps doesn't accept gets its sign-in page back: 203, or a redirect.
        if (code is 203 or 401 or 403 or >= 300 and < 400)
            throw new WatchCheckException($"Azure DevOps refused the personal access token ({code}). It may have expired or lack the read scope this mode needs.");
        if (code == 404) throw new WatchCheckException("Azure DevOps has no such organization or project (404).");
        if (code == 429) throw new WatchCheckException("Azure DevOps is limiting requests; try a longer check interval.");
        // Any other non-success code not caught above ends up here.
        if (!answer.IsSuccess) throw new WatchCheckException($"Azure DevOps answered HTTP {code}.");
        // Only a successful answer is parsed as JSON.
        return WatchHttp.ParseJson(answer.Body, "Azure DevOps");
    }

    /// <summary>
    /// Non-object entries in "value" are skipped. A missing or non-array "value" gives an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<JsonElement> Values(JsonElement root) =>
        Child(root, "value") is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.Object) : [];

    /// <summary>
    /// A missing property gives a default element whose kind isn't Object, so chained Child calls
    /// keep returning default instead of throwing.
    /// </summary>
    private static JsonElement Child(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    /// <summary>
    /// Only numeric ids count, kept as their raw text (1234 gives "1234"). Any other kind gives an
    /// empty string, which the parsers filter out.
    /// </summary>
    private static string Id(JsonElement e, string name) => Child(e, name) is { ValueKind: JsonValueKind.Number } n ? n.GetRawText() : string.Empty;

    /// <summary>
    /// A null or malformed saved value gives an empty set, matched ordinally.
    /// </summary>
    private static HashSet<string> Load(string? json)
    {
        try { return json is null ? [] : JsonSerializer.Deserialize<List<string>>(json)?.ToHashSet(StringComparer.Ordinal) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Disposing the watch disposes its HTTP client.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
