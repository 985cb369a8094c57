/*
 * Describes a RabbitMQ watch: a settings form, a check of the settings, and a runtime that reads
 * queue names, message counts and consumer counts from the broker's management API. Each
 * CheckAsync fetches the queue list, keeps the queues that pass the name filters, and turns
 * backlogs and missing consumers into keyed problems. A per-key streak counter lets a problem
 * count only after it has held for the configured number of checks in a row. A ProblemSet then
 * decides which problems are new and when all have cleared. Streaks and the problem set live in
 * the runtime instance, so they build up only while the same instance is reused between checks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// RabbitMQ queues, by asking the management plugin (<c>/api/queues</c>) which
/// ships with the server and needs nothing installed.
///
/// Process monitoring can see that the broker is running; it can't see that a
/// queue has filled to 50000 messages because the consumer stopped, or that
/// messages are piling up with nothing attached to take them. This does.
///
/// One thing worth saying plainly: the management port (default 15672) is where
/// the *management* API lives, not AMQP (5672).
///
/// Credentials go as Basic auth in a request header, which the management plugin
/// itself supports; the password is encrypted like every watch secret and never
/// read back out.
/// </summary>
public sealed class RabbitMqWatchType : IWatchType
{
    public string Type => "rabbitmq";

    /// <summary>
    /// The Consumers field defaults to ConsumersWhenWaiting, so that default has to stay one of the
    /// ConsumerRules strings.
    /// </summary>
    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            new("Url",      "Management address", "Text", "http://localhost:15672", null,
                "The RabbitMQ management web address, e.g. https://rabbit01:15672. Use https where you can: the password goes with every request.", true),
            new("UserName", "User name", "Text", "", null,
                "A user with the 'monitoring' tag only. It never needs to publish or configure anything.", true),
            new("Password", "Password", "Password", "", null,
                "Stored encrypted on this PC and never shown again.", true),
            new("VHost",    "Virtual host", "Text", "/", null, null),
            new("Queues",   "Only queues whose name contains (optional)", "Text", "", null,
                "Comma-separated, e.g. notifymewhen, perfcollector. Empty means every queue."),
            new("Exclude",  "Ignore queues whose name contains (optional)", "Text", "", null,
                "e.g. dead-letter, error"),
            new("MaxMessages", "Alert when a queue holds more than (messages)", "Number", "1000", null,
                "0 turns the backlog check off.", false, 0, 100000000),
            new("Consumers", "Alert when a queue has no consumer", "Choice", ConsumersWhenWaiting, ConsumerRules.ToList(),
                "'While messages are waiting' ignores queues that are simply empty."),
            new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "3", null,
                "A queue that fills up and drains again between checks never alerts.", false, 1, 100),
            SqlWatchFields.Details("queue names", true),
        };
        return new WatchTypeInfo(Type, "RabbitMQ queues",
            "Email when a queue holds too many messages, or has messages waiting with no consumer.",
            DefaultCheckSeconds: 60, MinCheckSeconds: 15, fields,
            Notice: "Reads queue names, message counts and consumer counts only; message contents are never read.");
    }

    /// <summary>
    /// These strings must match the three constants below word for word: Validate looks up the
    /// chosen value in this array, while the runtime compares it against the constants.
    /// </summary>
    public static readonly string[] ConsumerRules =
        ["Don't check", "While messages are waiting", "Always"];

    public const string ConsumersOff = "Don't check";
    public const string ConsumersWhenWaiting = "While messages are waiting";
    public const string ConsumersAlways = "Always";

    /// <summary>
    /// Returns null when the settings are usable, otherwise the message to show.
    /// </summary>
    public string? Validate(WatchConfig config)
    {
        var w = new WatchSettings(config);
        if (!Uri.TryCreate(w.Str("Url"), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
            return "Enter the management address starting with http:// or https://.";
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return "Don't put the user name or password in the address.";
        if (w.Str("VHost", "/").Length > 200) return "The virtual host name is too long.";
        // A value that matches none of the three rules gives index -1 and is rejected.
        return w.ChoiceIndex("Consumers", ConsumerRules) >= 0
            ? null : "Choose the consumer rule.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new RabbitMqRuntime(config);
}

/// <summary>Checks a RabbitMQ broker through its management API.</summary>
public sealed class RabbitMqRuntime : IWatchRuntime, IDisposable
{
    /// <summary>
    /// Counts are read as long values from the JSON reply.
    /// </summary>
    private sealed record Queue(string Name, long Messages, long Consumers);

    private readonly string _url;
    private readonly string _user;
    private readonly string _password;
    private readonly string _vhost;
    private readonly string[] _only;
    private readonly string[] _exclude;
    private readonly int _maxMessages;
    private readonly int _needed;
    private readonly string _consumers;
    private readonly bool _details;
    private readonly HttpClient _http;
    /// <summary>
    /// Keys are "queue|backlog" or "queue|consumers", and each value counts the checks in a row
    /// that have shown that problem. Keys ignore case, so queue names that differ only in case
    /// share a streak.
    /// </summary>
    private readonly Dictionary<string, int> _streaks = new(StringComparer.OrdinalIgnoreCase);
    private readonly ProblemSet _problems = new();

    /// <summary>
    /// A caller-supplied handler is not disposed with the client, so its owner keeps control of it.
    /// A negative MaxMessages clamps to 0, which turns the backlog check off, and ConsecutiveChecks
    /// clamps to at least 1.
    /// </summary>
    public RabbitMqRuntime(WatchConfig config, HttpMessageHandler? handler = null)
    {
        var w = new WatchSettings(config);
        _url = w.Str("Url").TrimEnd('/');
        _user = w.Str("UserName");
        _password = w.Str("Password");
        _vhost = w.Str("VHost", "/");
        _only = Split(w.Str("Queues"));
        _exclude = Split(w.Str("Exclude"));
        _maxMessages = Math.Max(0, w.Int("MaxMessages", 1000));
        _consumers = w.Str("Consumers", RabbitMqWatchType.ConsumersWhenWaiting);
        _needed = Math.Max(1, w.Int("ConsecutiveChecks", 3));
        _details = w.Bool("IncludeDetails", true);
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// "a, ,b" gives ["a","b"], and an empty setting gives an empty array, which the filters treat
    /// as no restriction.
    /// </summary>
    private static string[] Split(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // An empty password fails the check before any request is sent.
        if (_password.Length == 0)
            return WatchCheckResult.Error("The password can't be read on this PC. Open the watch and enter it again.");

        List<Queue> queues;
        try { queues = await FetchAsync(ct); }
        catch (WatchCheckException ex) { return WatchCheckResult.Error(ex.Message); }

        // A queue is kept if it contains any include fragment and no exclude fragment, so
        // exclusion wins. With Queues "orders" and Exclude "error", "orders.error" is dropped.
        queues = queues
            .Where(q => _only.Length == 0 || _only.Any(o => q.Name.Contains(o, StringComparison.OrdinalIgnoreCase)))
            .Where(q => !_exclude.Any(x => q.Name.Contains(x, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // The suffix lets one queue carry a backlog problem and a consumer problem, each with its
        // own streak.
        var problems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var queue in queues)
        {
            // The comparison is strictly greater: with a limit of 1000, a queue holding 1000
            // messages passes and one holding 1001 fails.
            if (_maxMessages > 0 && queue.Messages > _maxMessages)
                problems[queue.Name + "|backlog"] =
                    $"{queue.Name}: {queue.Messages:N0} messages waiting (limit {_maxMessages:N0})";

            // "Always" flags any queue with zero consumers, and "While messages are waiting" flags
            // it only when messages are also present. "Don't check" matches neither case, so it
            // never flags a queue.
            bool noConsumer = queue.Consumers == 0
                && (_consumers == RabbitMqWatchType.ConsumersAlways
                    || (_consumers == RabbitMqWatchType.ConsumersWhenWaiting && queue.Messages > 0));

            if (noConsumer)
                problems[queue.Name + "|consumers"] =
                    queue.Name + ": no consumer" + (queue.Messages > 0 ? $", {queue.Messages:N0} messages waiting" : "");
        }

        // A single check without the problem resets its streak to zero. ToList copies the keys
        // first, because removing from the dictionary while enumerating it would throw.
        foreach (var key in _streaks.Keys.Where(k => !problems.ContainsKey(k)).ToList())
            _streaks.Remove(key);
        // With 3 checks needed, the streak reads 1 and then 2 without reporting, and the problem
        // counts as underway on the third check in a row.
        foreach (var key in problems.Keys) _streaks[key] = _streaks.GetValueOrDefault(key) + 1;
        var underway = problems.Where(p => _streaks[p.Key] >= _needed).ToList();

        // Only problems that are underway reach the problem set. Its New list picks what to
        // report, and AllClear triggers the recovery message.
        var change = _problems.Update(underway.Select(p => p.Key));
        string detail = $"{queues.Count} queue(s) checked; {(underway.Count == 0 ? "no problems" : $"{underway.Count} problem(s)")}";

        // The alert lists only the newly underway problems. With details off it gives just their
        // count, which keeps queue names out of the email.
        if (change.New.Count > 0)
            return WatchCheckResult.Alert(detail,
                [WatchText.Alert(ctx, $"RabbitMQ: {change.New.Count} queue problem(s)",
                    _details ? WatchText.Capped(underway.Where(p => change.New.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).Select(p => p.Value).ToList()) : [$"{change.New.Count} queue problem(s)"])]);
        if (change.AllClear)
            return WatchCheckResult.Ok(detail,
                [WatchText.Alert(ctx, "RabbitMQ queues are healthy again")]);
        // Problems that were already reported keep the result at Alert without sending another
        // email.
        return underway.Count > 0 ? WatchCheckResult.Alert(detail) : WatchCheckResult.Ok(detail);
    }

    private async Task<List<Queue>> FetchAsync(CancellationToken ct)
    {
        // Escaping turns the default vhost "/" into "%2F", so it stays one path segment. The
        // columns parameter asks only for the three fields that are read.
        string request = $"{_url}/api/queues/{Uri.EscapeDataString(_vhost)}?columns=name,messages,consumers";
        using var req = new HttpRequestMessage(HttpMethod.Get, request);
        // The header value is the Base64 of the UTF-8 bytes of "user:password".
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password)));
        req.Headers.Accept.ParseAdd("application/json");

        var (status, body, _) = await WatchHttp.SendAsync(_http, req, "RabbitMQ", ct);
        // Each failure is thrown as a WatchCheckException, and CheckAsync turns it into an error
        // result carrying this message.
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new WatchCheckException(
                "RabbitMQ didn't accept the user name and password (the user needs the 'monitoring' tag and access to the virtual host).");
        if (status == HttpStatusCode.NotFound)
            throw new WatchCheckException($"RabbitMQ has no virtual host '{_vhost}' (or the address is not the management API).");
        if ((int)status is < 200 or >= 300) throw new WatchCheckException($"RabbitMQ error {(int)status}.");

        using var doc = WatchHttp.ParseJson(body, "RabbitMQ");
        // Accepts either a bare JSON array or an object holding the list under "items". Any other
        // shape is reported as a bad answer.
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
                        ? doc.RootElement
                        : doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("items", out var arr)
                          ? arr
                          : throw new WatchCheckException("RabbitMQ sent an answer that isn't a list of queues.");

        var result = new List<Queue>();
        foreach (var q in items.EnumerateArray())
        {
            string name = WatchHttp.Str(q, "name");
            // Entries without a name are skipped.
            if (name.Length > 0) result.Add(new Queue(name, WatchHttp.Long(q, "messages"), WatchHttp.Long(q, "consumers")));
        }
        return result;
    }

    /// <summary>
    /// Disposes only the client. A handler passed to the constructor stays with its owner.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
