/*
 * Turns Microsoft Graph service announcements into alerts for new and resolved Microsoft 365
 * issues. The watch type describes the settings form and checks the tenant and client IDs; the
 * runtime fetches issues page by page on each check, keeps the open ones that pass the kind and
 * service filters, and compares their IDs with the set saved in watch state by the previous check.
 * The first check only saves that set. Later checks alert on IDs missing from it and on saved IDs
 * now marked resolved, then replace it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>One Microsoft 365 service announcement. <see cref="IsIncident"/> is false for an advisory.</summary>
public sealed record ServiceIssue(string Id, string Service, string Title, string Status, bool IsIncident, bool IsResolved);

/// <summary>
/// Alerts when Microsoft reports an incident or advisory for one of Microsoft 365's services
/// (Exchange, Teams, SharePoint, Entra, Defender...), and again when it is resolved.
///
/// It uses Microsoft Graph <c>serviceAnnouncement</c> with an app registration that has been
/// granted <c>ServiceHealth.Read.All</c>.
///
/// Issues that are already open when the watch starts are recorded and never announced; only
/// issues that open, or that resolve, after that are reported. A problem that clears and comes
/// back is announced again because its resolved flag changes back.
/// </summary>
public sealed partial class M365HealthWatchType : IWatchType
{
    /// <summary>
    /// `\z` rather than `$` is used so that a trailing newline does not pass. The 250 ms timeout
    /// makes a slow match throw instead of hanging validation.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9.\-]{1,255}\z", RegexOptions.None, 250)]
    private static partial Regex TenantPattern();

    public string Type => "m365health";

    /// <summary>
    /// The "false" and "true" defaults here match the defaults the runtime falls back to when
    /// reading IncludeAdvisories and NotifyResolved.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(
        Type: Type,
        DisplayName: "Microsoft 365 service health",
        Description: "Email when Microsoft reports an incident with Exchange, Teams, SharePoint or another Microsoft 365 service, and when it is resolved.",
        DefaultTimeoutSeconds: 300,
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        Fields:
        [
            new("TenantId", "Tenant ID", "Text", "", Hint: "Directory (tenant) ID of the app registration, or your tenant's domain name."),
            new("ClientId", "Application (client) ID", "Text", ""),
            new("ClientSecret", "Client secret", "Password", "", Hint: "Stored encrypted on this PC and never shown again."),
            new("Services", "Only these services (optional)", "Text", "",
                Hint: "Comma-separated parts of a service name, e.g. Exchange, Teams. Empty means every service."),
            new("IncludeAdvisories", "Also tell me about advisories", "Bool", "false",
                Hint: "Off: only incidents (service is down or degraded). On: advisories (smaller issues) too."),
            new("NotifyResolved", "Email me when it is resolved", "Bool", "true"),
        ],
        Notice: "Setup: in Microsoft Entra, register an app, add the Microsoft Graph APPLICATION permission ServiceHealth.Read.All, grant admin consent, and create a client secret. It reads Microsoft's service announcements only. Issues already open when the watch starts are not reported.");

    /// <summary>
    /// Returns null when the settings are acceptable, otherwise the message to show. A regex
    /// timeout counts as an invalid tenant.
    /// </summary>
    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        bool tenantValid;
        try
        {
            tenantValid = TenantPattern().IsMatch(s.Str("TenantId", ""));
        }
        catch (RegexMatchTimeoutException)
        {
            tenantValid = false;
        }
        if (!tenantValid)
        {
            return "Tenant ID can only contain letters, digits, '.' and '-'.";
        }
        if (!Guid.TryParse(s.Str("ClientId", ""), out _))
        {
            return "Application (client) ID must be a GUID.";
        }
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new M365HealthRuntime(config);
}

/// <summary><c>handler</c> is injectable for tests; production passes nothing.</summary>
public sealed class M365HealthRuntime(WatchConfig config, HttpMessageHandler? handler = null) : IWatchRuntime, IDisposable
{
    private const string SeenKey = "m365Seen";
    private const int MaxPages = 3;

    /// <summary>
    /// " Exchange, ,Teams " becomes ["Exchange", "Teams"]. An empty setting gives an empty array,
    /// which Wanted treats as no service filter.
    /// </summary>
    private readonly string[] _services = new WatchSettings(config).Str("Services", "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    private readonly bool _advisories = new WatchSettings(config).Bool("IncludeAdvisories", false);
    private readonly bool _resolved = new WatchSettings(config).Bool("NotifyResolved", true);

    private readonly GraphAppClient _graph = new(
        new WatchSettings(config).Str("TenantId", ""),
        new WatchSettings(config).Str("ClientId", ""),
        new WatchSettings(config).Str("ClientSecret", ""),
        "The app needs the Microsoft Graph application permission ServiceHealth.Read.All with admin consent.",
        handler);

    /// <summary>
    /// Advisories pass only when they are enabled. Service filters match as case-insensitive
    /// substrings, so "team" keeps an issue whose service is "Microsoft Teams".
    /// </summary>
    internal bool Wanted(ServiceIssue issue) =>
        (_advisories || issue.IsIncident) && (_services.Length == 0
            || _services.Any(f => issue.Service.Contains(f, StringComparison.OrdinalIgnoreCase)));

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Stops before any request is made.
        if (!_graph.HasSecret)
        {
            return WatchCheckResult.Error("The client secret can't be read on this PC. Open the watch and enter it again.");
        }

        List<ServiceIssue> all;
        try
        {
            all = await FetchAsync(ct);
        }
        catch (GraphException ex)
        {
            return WatchCheckResult.Error(ex.Message);
        }

        var open = all.Where(i => !i.IsResolved && Wanted(i)).ToList();
        var openIds = open.Select(i => i.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // This must be read before the Set below overwrites the key. A stored "[]" is not null, so
        // a check that saved no open issues still ends the first-check phase.
        var firstCheck = ctx.State.Get(SeenKey) is null;
        var seen = LoadSeen(ctx.State.Get(SeenKey));
        // Only open, wanted IDs are saved. A resolved issue therefore leaves the set after the
        // check that reports it, so each resolution is reported once. Open IDs beyond the first
        // 500 are not saved and count as new on the next check.
        ctx.State.Set(SeenKey, JsonSerializer.Serialize(openIds.Take(500)));

        var detail = open.Count == 0
            ? "No open Microsoft 365 issues."
            : $"{open.Count} open issue(s): {string.Join(", ", open.Take(3).Select(i => i.Service))}";
        if (firstCheck)
        {
            return WatchCheckResult.Ok(detail + " (not reported); watching from now on.");
        }

        var events = new List<WatchEvent>();
        // Up to five new issues get their own alert. For example, 8 new issues give 5 alerts plus
        // one summary alert for the other 3.
        foreach (var issue in open.Where(i => !seen.Contains(i.Id)).Take(5))
        {
            events.Add(WatchText.Alert(ctx,
                $"Microsoft 365 {(issue.IsIncident ? "incident" : "advisory")}: {issue.Service}",
                $"{issue.Id}: {WatchText.Clip(issue.Title, 200)}",
                $"Status: {issue.Status}"));
        }
        var newCount = open.Count(i => !seen.Contains(i.Id));
        if (newCount > 5)
        {
            events.Add(WatchText.Alert(ctx, $"{newCount - 5} more Microsoft 365 issue(s) opened",
                "See the Microsoft 365 admin center service health page."));
        }

        if (_resolved)
        {
            // This searches all fetched issues, not just the open ones. It is against the previous
            // check's set, which held only issues that passed the filters at that time. Beyond
            // five, resolutions are not summarised.
            var cleared = all.Where(i => i.IsResolved && seen.Contains(i.Id)).ToList();
            foreach (var issue in cleared.Take(5))
            {
                events.Add(WatchText.Alert(ctx, $"Microsoft 365 issue resolved: {issue.Service}", $"{issue.Id}: {WatchText.Clip(issue.Title, 200)}"));
            }
        }

        // The status stays ALERT while any wanted issue is open, even when this check raised no
        // events.
        return new WatchCheckResult(open.Count > 0 ? "ALERT" : "OK", detail, events);
    }

    private static HashSet<string> LoadSeen(string? json)
    {
        try
        {
            // Malformed JSON also yields an empty set. Because the key still exists, this is not a
            // first check, so every open issue is then reported as new.
            return json is null
                ? []
                : JsonSerializer.Deserialize<List<string>>(json)?.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private async Task<List<ServiceIssue>> FetchAsync(CancellationToken ct)
    {
        var url = "https://graph.microsoft.com/v1.0/admin/serviceAnnouncement/issues?$top=100";
        var all = new List<ServiceIssue>();
        // With $top=100 and MaxPages = 3, at most 300 issues are read per check.
        for (int page = 0; url is not null && page < MaxPages; page++)
        {
            using var doc = await _graph.GetAsync(url, ct);
            if (doc.RootElement.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in value.EnumerateArray())
                {
                    // Any classification other than "incident", including a missing one, is
                    // treated as an advisory. Only a JSON true literal marks an issue resolved.
                    all.Add(new(
                        Text(e, "id"),
                        Text(e, "service"),
                        Text(e, "title"),
                        Text(e, "status"),
                        string.Equals(Text(e, "classification"), "incident", StringComparison.OrdinalIgnoreCase),
                        e.TryGetProperty("isResolved", out var resolved) && resolved.ValueKind == JsonValueKind.True));
                }
            }
            // A next link is followed only when it stays on the Graph host. Otherwise paging stops
            // with the issues gathered so far.
            url = doc.RootElement.TryGetProperty("@odata.nextLink", out var next)
                && next.GetString() is { } link && link.StartsWith("https://graph.microsoft.com/", StringComparison.Ordinal)
                    ? link
                    : null;
        }
        return all;
    }

    /// <summary>
    /// Returns "" when the property is missing or not a string, so a partial entry never breaks the
    /// fetch.
    /// </summary>
    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Disposing the runtime also disposes the Graph client it owns.
    /// </summary>
    public void Dispose() => _graph.Dispose();
}

/// <summary>
/// CheckAsync catches this and returns its message as the check's error text.
/// </summary>
public sealed class GraphException(string message) : Exception(message);
