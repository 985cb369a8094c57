/*
 * Each check runs one mode's fetcher, which returns a summary line and a list of problem lines.
 * ReadPagesAsync follows ARM's nextLink pages through JsonAsync, and JsonAsync sends through
 * AzureAppClient and turns failures into WatchCheckException, reported as an error result. Whether
 * any problem exists feeds one latch in a PersistentLatches set, which is loaded from and saved to
 * watch state. Events therefore come only from the latch's Raised and Cleared changes, while the
 * result's status is Alert whenever problems exist, including checks before the latch has raised.
 */
using System.Globalization;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The Azure resource check: reads virtual machines' power states, budgets' spend or Service Bus
/// queues' dead-letter counts through Azure Resource Manager, or counts Application Insights
/// exceptions, with the app registration's client credentials. A problem must hold for the set
/// number of checks in a row before it is emailed, and clearing it is emailed once.
/// </summary>
public sealed class AzureRuntime : IWatchRuntime, IDisposable
{
    /// <summary>
    /// The single key this watch's latch is stored under.
    /// </summary>
    private const string Latch = "azure";
    /// <summary>
    /// A list is read for at most 10 pages; items on later pages are never seen.
    /// </summary>
    private const int MaxPages = 10;

    private readonly AzureAppClient _client;
    private readonly string _subscription, _group, _mode, _namespace, _appId;
    private readonly List<string> _only, _ignore;
    private readonly int _budgetPercent, _deadLetters, _exceptions, _windowMinutes;
    private readonly bool _names;
    private readonly PersistentLatches _latches;

    public AzureRuntime(WatchConfig config, HttpMessageHandler? handler = null)
    {
        var s = new WatchSettings(config);
        _client = new AzureAppClient(s.Str("TenantId"), s.Str("ClientId"), s.Str("ClientSecret"), handler);
        _subscription = s.Str("SubscriptionId");
        _group = s.Str("ResourceGroup");
        _mode = s.Str("Mode", AzureWatchType.VmMode);
        _namespace = s.Str("Namespace");
        _appId = s.Str("AppId");
        // Names come from AzureWatchType.ParseNames; an empty _only list means every virtual
        // machine is watched.
        _only = AzureWatchType.ParseNames(s.Str("VmNames"));
        _ignore = AzureWatchType.ParseNames(s.Str("IgnoreVms"));
        // Clamped to the ranges the form offers, since stored settings may not have gone through Validate.
        _budgetPercent = Math.Clamp(s.Int("BudgetPercent", 90), 1, 1000);
        _deadLetters = Math.Clamp(s.Int("DeadLetterThreshold", 1), 1, 1_000_000);
        _exceptions = Math.Clamp(s.Int("ExceptionThreshold", 20), 1, 10_000_000);
        _windowMinutes = Math.Clamp(s.Int("ExceptionWindowMinutes", 15), 1, 1440);
        _names = s.Bool("IncludeNames", true);
        // The first argument is ConsecutiveChecks, defaulting to 2 and clamped to 1 through 100.
        _latches = new PersistentLatches(Math.Clamp(s.Int("ConsecutiveChecks", 2), 1, 100), 1);
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // A missing secret stops the check before any request.
        if (!_client.HasSecret)
            return WatchCheckResult.Error("The client secret can't be read on this PC. Open the watch and enter it again.");

        (string Summary, List<string> Problems) found;
        try
        {
            // Any mode value other than the three named falls back to virtual machines.
            found = _mode switch
            {
                AzureWatchType.BudgetMode => await BudgetsAsync(ct),
                AzureWatchType.QueueMode => await QueuesAsync(ct),
                AzureWatchType.InsightsMode => await ExceptionsAsync(ct),
                _ => await VmsAsync(ct),
            };
        }
        catch (WatchCheckException ex)
        {
            return WatchCheckResult.Error(ex.Message);
        }

        var problems = found.Problems;
        // The latch count is reloaded from watch state on every check, so consecutive counts carry
        // over between checks.
        _latches.Load(ctx);
        var events = new List<WatchEvent>();
        // Other latch changes add no event, so a problem that persists is emailed only once, when
        // the latch rises.
        switch (_latches.Update(Latch, problems.Count > 0))
        {
            case LatchChange.Raised:
                events.Add(WatchText.Alert(ctx, found.Summary,
                    _names ? WatchText.Capped(problems, 20) : [$"{problems.Count} problem(s) found."]));
                break;
            case LatchChange.Cleared:
                // The clearing email carries the current summary as its detail.
                events.Add(WatchText.Alert(ctx, "is back to normal", found.Summary));
                break;
        }
        // A test run saves nothing, so the next real check sees the latch as it was.
        if (!ctx.IsTest) _latches.Save(ctx);

        return problems.Count > 0 ? WatchCheckResult.Alert(found.Summary, events) : WatchCheckResult.Ok(found.Summary, events);
    }

    /// <summary>
    /// For example, subscription "abc", path "/providers/X" and version "v" give ArmHost +
    /// "subscriptions/abc/providers/X?api-version=v".
    /// </summary>
    private string Arm(string path, string apiVersion) =>
        $"{AzureAppClient.ArmHost}subscriptions/{Uri.EscapeDataString(_subscription)}{path}?api-version={apiVersion}";

    /// <summary>
    /// With no resource group, the path covers the whole subscription.
    /// </summary>
    private string GroupPath => _group.Length == 0 ? string.Empty : "/resourceGroups/" + Uri.EscapeDataString(_group);

    /// <summary>Virtual machines that are not running, and asked-for names that don't exist.</summary>
    private async Task<(string, List<string>)> VmsAsync(CancellationToken ct)
    {
        // Names compare case-insensitively; a later entry with the same name replaces the earlier
        // one.
        var states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The query already ends in ?api-version=..., so statusOnly is appended with &. PowerState
        // then reads each VM's instance view.
        await ReadPagesAsync(Arm(GroupPath + "/providers/Microsoft.Compute/virtualMachines", "2024-07-01") + "&statusOnly=true", vm =>
        {
            var name = WatchHttp.Str(vm, "name");
            if (name.Length > 0) states[name] = PowerState(vm);
        }, ct);

        // A name in both lists is ignored; the ignore list wins.
        var watched = states.Where(kv => (_only.Count == 0 || _only.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                                         && !_ignore.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)).ToList();
        // Any state other than "running", including "unknown", is a problem.
        var problems = watched.Where(kv => !kv.Value.Equals("running", StringComparison.OrdinalIgnoreCase))
            .Select(kv => $"{kv.Key}: {kv.Value}").ToList();
        // Stopped machines are counted before the missing names are added, so the summary can
        // split the two.
        var stopped = problems.Count;
        // For example, three watched VMs with one deallocated, plus one requested name absent,
        // give "1 of 3 virtual machine(s) not running, 1 not found".
        problems.AddRange(_only.Where(n => !states.ContainsKey(n)).Select(n => $"{n}: not found"));
        return ($"{stopped} of {watched.Count} virtual machine(s) not running"
                + (problems.Count > stopped ? $", {problems.Count - stopped} not found" : string.Empty), problems);
    }

    /// <summary>The PowerState/... code of a virtual machine's instance view, "unknown" without one.</summary>
    internal static string PowerState(JsonElement vm)
    {
        // Each level's kind is checked, so a VM without an instance view falls through to
        // "unknown" instead of throwing.
        if (vm.TryGetProperty("properties", out var p) && p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("instanceView", out var view) && view.ValueKind == JsonValueKind.Object
            && view.TryGetProperty("statuses", out var statuses) && statuses.ValueKind == JsonValueKind.Array)
        {
            foreach (var status in statuses.EnumerateArray())
            {
                var code = WatchHttp.Str(status, "code");
                // The first PowerState code wins: "PowerState/deallocated" gives "deallocated".
                if (code.StartsWith("PowerState/", StringComparison.OrdinalIgnoreCase)) return code["PowerState/".Length..];
            }
        }
        return "unknown";
    }

    /// <summary>Budgets whose actual spend has reached the percentage.</summary>
    private async Task<(string, List<string>)> BudgetsAsync(CancellationToken ct)
    {
        var problems = new List<string>();
        var count = 0;
        // Budgets are read at subscription level; the resource group is not used here.
        await ReadPagesAsync(Arm("/providers/Microsoft.Consumption/budgets", "2023-05-01"), budget =>
        {
            count++;
            var p = Child(budget, "properties");
            var amount = Number(p, "amount");
            var spend = Child(p, "currentSpend");
            // For example, amount 1000 and spend 950 give 95, which reaches a limit of 90 and
            // produces "name: 95% of 1,000 USD used".
            var used = amount > 0 ? Number(spend, "amount") / amount * 100 : 0;
            // A budget with no positive amount is counted but never reported.
            if (amount > 0 && used >= _budgetPercent)
            {
                // TrimEnd removes the trailing space left when the spend has no unit.
                problems.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0}% of {2:N0} {3} used",
                    WatchHttp.Str(budget, "name"), used, amount, WatchHttp.Str(spend, "unit")).TrimEnd());
            }
        }, ct);
        return ($"{problems.Count} of {count} budget(s) at {_budgetPercent}% or more", problems);
    }

    /// <summary>Queues of the namespace holding at least the threshold of dead-lettered messages.</summary>
    private async Task<(string, List<string>)> QueuesAsync(CancellationToken ct)
    {
        var problems = new List<string>();
        var count = 0;
        await ReadPagesAsync(Arm($"{GroupPath}/providers/Microsoft.ServiceBus/namespaces/{Uri.EscapeDataString(_namespace)}/queues", "2021-11-01"), queue =>
        {
            count++;
            // A missing count reads as 0, which is below any threshold, since the threshold is at
            // least 1.
            var dead = Number(Child(Child(queue, "properties"), "countDetails"), "deadLetterMessageCount");
            if (dead >= _deadLetters) problems.Add($"{WatchHttp.Str(queue, "name")}: {dead:0} dead-lettered");
        }, ct);
        return ($"{problems.Count} of {count} queue(s) with {_deadLetters} or more dead-lettered messages", problems);
    }

    /// <summary>The exceptions Application Insights counted in the window.</summary>
    private async Task<(string, List<string>)> ExceptionsAsync(CancellationToken ct)
    {
        // A Kusto query counting exception rows newer than the window, for example ago(15m).
        var body = JsonSerializer.Serialize(new { query = $"exceptions | where timestamp > ago({_windowMinutes}m) | count" });
        using var doc = await JsonAsync($"{AzureAppClient.InsightsHost}v1/apps/{Uri.EscapeDataString(_appId)}/query", body, ct);
        var count = ExceptionCount(doc.RootElement);
        var summary = $"{count} exception(s) in the last {_windowMinutes} min";
        // For example, 25 exceptions against a limit of 20 give one problem: "25 exception(s) in
        // the last 15 min (limit 20)".
        return (summary, count >= _exceptions ? [$"{summary} (limit {_exceptions})"] : []);
    }

    /// <summary>The single number of a "| count" query: tables[0].rows[0][0].</summary>
    internal static long ExceptionCount(JsonElement root)
    {
        // Every step checks the element's kind and bounds. Any other shape throws, and the check
        // reports an error instead of a count.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("tables", out var tables) && tables.ValueKind == JsonValueKind.Array
            && tables.GetArrayLength() > 0 && tables[0].ValueKind == JsonValueKind.Object
            && tables[0].TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0
            && rows[0].ValueKind == JsonValueKind.Array && rows[0].GetArrayLength() > 0 && rows[0][0].TryGetInt64(out var n))
            return n;
        throw new WatchCheckException("Application Insights didn't send a count.");
    }

    private async Task ReadPagesAsync(string url, Action<JsonElement> each, CancellationToken ct)
    {
        // Starts at the given address and stops when there is no nextLink or after MaxPages pages.
        string? next = url;
        for (var page = 0; next is not null && page < MaxPages; page++)
        {
            using var doc = await JsonAsync(next, null, ct);
            // A non-object page fails the whole read. A page without a "value" array adds nothing
            // but still follows its nextLink.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new WatchCheckException("Azure didn't send a list.");
            if (doc.RootElement.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Array)
                foreach (var item in value.EnumerateArray()) each(item);
            // AzureAppClient refuses any next page off Azure's own address.
            next = WatchHttp.Str(doc.RootElement, "nextLink") is { Length: > 0 } link ? link : null;
        }
    }

    private async Task<JsonDocument> JsonAsync(string url, string? body, CancellationToken ct)
    {
        var answer = await _client.SendAsync(url, body, ct);
        var code = (int)answer.Status;
        // The status codes are mapped to advice. For anything else, the API's own error message is
        // appended.
        if (!answer.IsSuccess)
        {
            throw new WatchCheckException(code switch
            {
                401 or 403 => $"Azure refused access ({code}). Give the app the read-only role this watch's notes name.",
                404 => "Azure found nothing there (404). Check the subscription, resource group, namespace or application ID.",
                429 => "Azure is limiting requests; try a longer check interval.",
                _ => $"Azure answered HTTP {code}: {ErrorText(answer.Body)}",
            });
        }
        return WatchHttp.ParseJson(answer.Body, "Azure");
    }

    private static string ErrorText(string body)
    {
        try
        {
            // Error bodies that aren't JSON are caught and give "no details".
            using var doc = JsonDocument.Parse(body);
            var message = WatchHttp.Str(Child(doc.RootElement, "error"), "message");
            // Only error.message is used, clipped to 200 characters.
            if (message.Length > 0) return WatchText.Clip(message, 200);
        }
        catch (JsonException) { }
        return "no details";
    }

    private static JsonElement Child(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    /// <summary>
    /// A missing or non-numeric value reads as 0.
    /// </summary>
    private static double Number(JsonElement e, string name) =>
        Child(e, name) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : 0;

    /// <summary>
    /// Disposing the watch disposes the Azure client.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
