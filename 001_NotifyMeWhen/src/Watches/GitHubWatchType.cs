using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// GitHub Actions: a workflow run of a project fails. Public projects need no token; a private
/// one needs a fine-grained token that can read Actions. Runs that already exist when the watch
/// starts are not reported.
/// </summary>
public sealed class GitHubWatchType : IWatchType
{
    public string Type => "github";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "GitHub Actions run fails",
        "Email when a GitHub Actions workflow run of a project fails.",
        DefaultCheckSeconds: 900,
        MinCheckSeconds: 300,
        Fields:
        [
            new WatchField("Repo", "GitHub project", "Text", "", Hint: "owner/name, e.g. dotnet/runtime.", Required: true),
            new WatchField("Branch", "Branch (optional)", "Text", "", Hint: "Empty means every branch."),
            new WatchField("WorkflowContains", "Workflow name contains (optional)", "Text", ""),
            new WatchField("Token", "Access token (private projects)", "Password", "",
                Hint: "A fine-grained token with read access to Actions. Stored encrypted on this PC and never shown again."),
            new WatchField("IncludeDetails", "Include workflow names in the email", "Bool", "false",
                Hint: "Names leave this PC through the SOLMEVIO email relay. Off: the alert only gives how many."),
        ],
        Notice: "Without a token GitHub allows 60 requests an hour per network address across everything on it, so keep the check interval at 15 minutes or more. Only completed runs are read, the newest 30 each check.");

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        if (!Safe(ReleaseWatchType.RepoPattern(), s.Str("Repo"))) return "Enter the GitHub project as owner/name, like dotnet/runtime.";
        var branch = s.Str("Branch");
        if (branch.Length > 200 || branch.Any(c => char.IsWhiteSpace(c) || c is '"' or '\'' or '~' or '^' or ':' or '?' or '*' or '['))
            return "That isn't a branch name.";
        return null;
    }

    private static bool Safe(Regex regex, string value)
    {
        try { return regex.IsMatch(value); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new GitHubRuntime(config);
}

/// <summary>Lists the project's newest completed workflow runs and reports failures it hasn't seen.</summary>
public sealed class GitHubRuntime : IWatchRuntime, IDisposable
{
    public const string Host = "https://api.github.com/";
    private const string SeenKey = "githubSeen";

    private readonly HttpClient _http;
    private readonly string _repo, _branch, _workflow, _token;
    private readonly bool _details;

    public GitHubRuntime(WatchConfig config, HttpMessageHandler? handler = null)
    {
        var s = new WatchSettings(config);
        _repo = s.Str("Repo");
        _branch = s.Str("Branch");
        _workflow = s.Str("WorkflowContains");
        _token = s.Str("Token");
        _details = s.Bool("IncludeDetails", false);
        _http = BoundedHttp.CreateClient(handler);
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        List<Run> runs;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{Host}repos/{_repo}/actions/runs?status=completed&per_page=30"
                + (_branch.Length > 0 ? "&branch=" + Uri.EscapeDataString(_branch) : string.Empty));
            // GitHub's API rejects requests without a User-Agent.
            request.Headers.UserAgent.ParseAdd("NotifyMeWhen-Watch/1.0");
            request.Headers.Accept.ParseAdd("application/vnd.github+json");
            if (_token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            var answer = await BoundedHttp.SendAsync(_http, request, "GitHub", ct, 4_000_000, TimeSpan.FromSeconds(30));
            var code = (int)answer.Status;
            if (code == 401) return WatchCheckResult.Error("GitHub refused the access token (401). It may have expired.");
            if (code == 404) return WatchCheckResult.Error($"GitHub has no project '{_repo}' this watch can see (a private one needs a token).");
            if (code is 403 or 429) return WatchCheckResult.Error("GitHub is limiting requests from this network. Try a longer check interval, or add a token.");
            if (!answer.IsSuccess) return WatchCheckResult.Error($"GitHub answered HTTP {code}.");
            runs = ParseRuns(answer.Body, _workflow);
        }
        catch (WatchCheckException ex)
        {
            return WatchCheckResult.Error(ex.Message);
        }

        var saved = ctx.State.Get(SeenKey);
        var seen = Load(saved);
        if (!ctx.IsTest) ctx.State.Set(SeenKey, JsonSerializer.Serialize(runs.Select(r => r.Id).Concat(seen).Distinct().Take(300)));
        var failed = runs.Where(r => r.Failed).ToList();
        if (saved is null)
            return WatchCheckResult.Ok($"Connected. {failed.Count} of the last {runs.Count} run(s) failed (not reported); watching from now on.");

        var fresh = failed.Where(r => !seen.Contains(r.Id)).ToList();
        var summary = $"{runs.Count(r => !seen.Contains(r.Id))} new run(s), {fresh.Count} failed";
        if (fresh.Count == 0) return WatchCheckResult.Ok(summary);
        var lines = new List<string> { "Project: " + _repo };
        if (_details) lines.AddRange(WatchText.Capped(fresh.Select(r => r.Label).ToList(), 5));
        return WatchCheckResult.Alert(summary, [WatchText.Alert(ctx, $"{fresh.Count} GitHub Actions run(s) failed", lines)]);
    }

    internal sealed record Run(string Id, string Label, bool Failed);

    /// <summary>The runs of workflow_runs whose name contains the text; failure, timed_out and startup_failure count as failed.</summary>
    internal static List<Run> ParseRuns(string body, string workflowContains)
    {
        using var doc = WatchHttp.ParseJson(body, "GitHub");
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("workflow_runs", out var list) || list.ValueKind != JsonValueKind.Array)
            throw new WatchCheckException("GitHub didn't send a list of workflow runs.");
        var runs = new List<Run>();
        foreach (var r in list.EnumerateArray())
        {
            var id = WatchHttp.Long(r, "id");
            var name = WatchHttp.Str(r, "name");
            if (id == 0 || (workflowContains.Length > 0 && !name.Contains(workflowContains, StringComparison.OrdinalIgnoreCase))) continue;
            var conclusion = WatchHttp.Str(r, "conclusion");
            runs.Add(new Run(id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                $"{WatchText.Clip(name, 80)} #{WatchHttp.Long(r, "run_number")} on {WatchText.Clip(WatchHttp.Str(r, "head_branch"), 80)}: {conclusion}",
                conclusion is "failure" or "timed_out" or "startup_failure"));
        }
        return runs;
    }

    private static HashSet<string> Load(string? json)
    {
        try { return json is null ? [] : JsonSerializer.Deserialize<List<string>>(json)?.ToHashSet(StringComparer.Ordinal) ?? []; }
        catch (JsonException) { return []; }
    }

    public void Dispose() => _http.Dispose();
}
