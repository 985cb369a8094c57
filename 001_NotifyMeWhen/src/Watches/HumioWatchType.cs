using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Watch type "Log search (Humio / Falcon LogScale)". Each check runs the configured query over the last
/// LookBackMinutes through the LogScale <c>/api/v1/repositories/{repository}/query</c> endpoint. Three conditions
/// decide when to email: the query matched at least N events, matched fewer than N, or the first result's numeric
/// field is at least N.</summary>
public sealed partial class HumioWatchType : IWatchType
{
    /// <summary>First mode: the search returned at least N events (N = threshold setting).</summary>
    public const string AtLeast = "number of results is at least N";
    /// <summary>Second mode: the search returned fewer than N events.</summary>
    public const string Below = "number of results is below N";
    /// <summary>Third mode: the numeric field of the first result is at least N (typically query | count()).</summary>
    public const string FieldAtLeast = "first result field is at least N";
    /// <summary>Maximum query length accepted before the search is sent to LogScale.</summary>
    public const int MaxQueryLength = 2000;

    /// <summary>LogScale repository names: letters, digits, - and _ only.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_\-]{1,100}\z", RegexOptions.None, 250)]
    private static partial Regex RepositoryPattern();
    /// <summary>Field names in LogScale results include punctuation such as . @ #, but no space or quote.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_.@#:\-]{1,100}\z", RegexOptions.None, 250)]
    private static partial Regex FieldPattern();
    /// <summary>API token shape: 8 to 512 visible characters, no space.</summary>
    [GeneratedRegex(@"^[\x21-\x7E]{8,512}\z", RegexOptions.None, 250)]
    private static partial Regex TokenPattern();

    public string Type => "humio";

    /// <summary>The three modes, always in this order, as stored in WatchConfig and offered on the settings page.</summary>
    public static readonly string[] Modes = [AtLeast, Below, FieldAtLeast];

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Log search (Humio / Falcon LogScale) finds something",
        "Email when a LogScale search returns results, too few results, or a number that passes your limit.",
        DefaultCheckSeconds: 300, MinCheckSeconds: 60, DefaultTimeoutSeconds: 300,
        Fields:
        [
            new WatchField("Url", "Service address", "Text", Required: true,
                Hint: "The web address of your LogScale, starting with https://, for example https://logscale.yourcompany.com"),
            new WatchField("Repository", "Repository", "Text", Required: true,
                Hint: "The repository to search. Letters, digits, - and _ only."),
            new WatchField("Token", "API token", "Password", Required: true,
                Hint: "A LogScale API token that can search this repository. Stored encrypted on this PC and never shown again."),
            new WatchField("Query", "Search", "MultiLine",
                Hint: "LogScale query text, up to 2000 characters, for example  #type=error | count()", Required: true),
            new WatchField("LookBackMinutes", "Look back (minutes)", "Number", Default: "15", Min: 1, Max: 1440,
                Hint: "How far back each check searches."),
            new WatchField("Mode", "Email me when", "Choice", AtLeast, Modes.ToList()),
            new WatchField("Threshold", "N", "Number", Default: "1", Min: 1, Max: 1000000),
            new WatchField("FieldName", "Field to read (for the third choice)", "Text",
                Hint: "The name of a number in the first result, for example _count when the search ends in | count()."),
            new WatchField("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", Default: "1", Min: 1, Max: 100),
            new WatchField("IncludeSamples", "Include up to 3 example events in the email", "Bool", "false",
                Hint: "Log lines can hold customer data and leave this PC through the SOLMEVIO email relay. Off: the email gives only the counts and the limit.")
        ],
        Notice: "Create a LogScale personal API token (or a repository token) that may search the repository; " +
                  "nothing is changed in LogScale. A search that ends in | count() returns one row whose number is " +
                  "in the field _count: use the third choice with that field name. If the search returns more than " +
                  "4 MB the watch can't read it: end it with | count() or | head(100). Events are counted up to 10,000.");

    public string Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // The normalised base address is discarded here; the runtime derives it again from the
        // same setting when it builds the endpoint.
        string? urlProblem = CloudValidate.HttpsBase(s.Str("Url"), out _);
        if (urlProblem != null) return urlProblem;
        if (!Matches(RepositoryPattern(), s.Str("Repository")))
            return "Repository can only contain letters, digits, '-' and '_'.";
        string token = s.Str("Token");
        if (token.Length == 0)
            return "The API token is required.";
        // The masked placeholder "********" stands for a token that is already stored, so only a
        // newly typed token is checked against the token shape; an empty token is refused before
        // this.
        if (token != "********" && !Matches(TokenPattern(), token))
            return "That doesn't look like an API token (no spaces; 8 to 512 characters).";
        string query = s.Str("Query");
        if (query.Length == 0) return "Enter the search.";
        if (query.Length > MaxQueryLength) return $"The search is too long (up to {MaxQueryLength} characters).";
        // Tab, carriage return and line feed stay allowed so a multi-line search still validates;
        // any other control character rejects the search.
        if (query.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
            return "The search can't contain control characters.";
        // A negative index means the stored mode is not one of the three in Modes, so the order of
        // Modes must not change once configs exist.
        int mode = s.ChoiceIndex("Mode", Modes);
        if (mode < 0) return "Choose when to be emailed.";
        // The field name is checked only for the third mode (index 2 in Modes), because the other
        // two modes count events and never read a field.
        if (mode == 2 && !Matches(FieldPattern(), s.Str("FieldName")))
            return "Enter the name of the field to read (letters, digits and . _ - @ # : only).";
        return null;
    }
    /// <summary>A timeout while matching returns false rather than escaping as an exception (ReDoS guard).</summary>
    private static bool Matches(Regex pattern, string text)
    {
        // Each pattern carries a 250 ms match timeout, so a timed-out match counts as "no match"
        // and the setting is refused.
        try { return pattern.IsMatch(text); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new HumioRuntime(config);
}

/// <summary>Runtime for <see cref="HumioWatchType"/>: one POST to the repository's query endpoint per
/// check, with caps on the answer's size and on the number of events counted.</summary>
public sealed partial class HumioRuntime : IWatchRuntime, IDisposable
{
    /// <summary>Hard cap on the LogScale answer, in bytes.</summary>
    public const int MaxResponseBytes = 4_000_000;
    /// <summary>Event cap: at most this many events are counted even if LogScale answers more.</summary>
    public const int MaxEventsCounted = 10_000;
    /// <summary>How many example events an email may describe when IncludeSamples is on.</summary>
    private const int MaxSamples = 3;

    private readonly Uri? _endpoint;
    private readonly string _token, _query, _mode, _field;
    private readonly int _minutes, _threshold;
    private readonly bool _samples;
    private readonly TimeSpan _limit;
    private readonly HttpClient _http;
    private readonly PersistentLatches _latches;

    /// <param name="handler">Optional handler for the HTTP client.</param>
    /// <param name="limit">How long an answer may take before the check fails (default 60s).</param>
    public HumioRuntime(WatchConfig config, HttpMessageHandler? handler = null, TimeSpan? limit = null)
    {
        var s = new WatchSettings(config);
        string repository = s.Str("Repository");
        // The endpoint is set only when the address passes the same https check as Validate, the
        // repository is not empty and the URI builds; otherwise it stays null.
        if (CloudValidate.HttpsBase(s.Str("Url"), out string adopted) == null && repository.Length > 0 &&
            Uri.TryCreate($"{adopted}/api/v1/repositories/{Uri.EscapeDataString(repository)}/query", UriKind.Absolute, out var endpoint))
        {
            _endpoint = endpoint;
        }
        _token = s.Str("Token");
        _query = s.Str("Query");
        _mode = s.Str("Mode", HumioWatchType.AtLeast);
        _field = s.Str("FieldName");
        // Stored settings are clamped to the same ranges the form offers, so a hand-edited config
        // cannot search 0 minutes or more than a day back.
        _minutes = Math.Clamp(s.Int("LookBackMinutes", 15), 1, 1440);
        // A threshold below 1 would make the "at least N" mode true on every check, so it is
        // raised to 1; for example 0 becomes 1.
        _threshold = Math.Clamp(s.Int("Threshold", 1), 1, 1_000_000);
        _samples = s.Bool("IncludeSamples");
        _limit = limit ?? TimeSpan.FromSeconds(60);
        // At least one check in a row is always required, so a stored 0 or negative count still
        // acts as 1.
        _latches = new PersistentLatches(Math.Max(1, s.Int("ConsecutiveChecks", 1)), 1);
        _http = BoundedHttp.CreateClient(handler);
    }

    private string Headline()
    {
        // Any mode other than the first two, including an unknown stored string, gets the
        // field-limit wording.
        return _mode switch
        {
            HumioWatchType.AtLeast => "the log search found something",
            HumioWatchType.Below => "the log search found too few results",
            _ => "a log search number passed its limit"
        };
    }

    /// <summary>Renders one event compactly for an email sample: a one-line field=value summary, else raw JSON.</summary>
    internal static string Sample(JsonElement ev)
    {
        // Scalars and arrays are not split into pairs; their raw JSON is cut to 200 characters.
        if (ev.ValueKind != JsonValueKind.Object) return WatchText.Clip(ev.GetRawText(), 200);
        var pairs = new List<string>();
        foreach (JsonProperty property in ev.EnumerateObject())
        {
            // Only the first 6 properties are shown, each name cut to 40 and each value to 80
            // characters, and the joined line is cut again to 200.
            if (pairs.Count >= 6) break;
            // Nested objects and arrays show as "..." so one large property cannot fill the
            // sample.
            string value = property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                ? "..."
                : JsonPathReader.ToText(property.Value) ?? "null";
            pairs.Add(WatchText.Clip(property.Name, 40) + "=" + WatchText.Clip(value, 80));
        }
        return WatchText.Clip(string.Join("; ", pairs), 200);
    }

    /// <summary>Turns a non-200 answer into a sentence the user can act on (wrong token, wrong repository, too
    /// many searches, ...).</summary>
    private static string ExplainFailure(HttpAnswer answer)
    {
        int status = (int)answer.Status;
        // The redirect and 5xx arms come after the named statuses, so those statuses keep their
        // specific sentence even when they would also match a later arm.
        return answer.Status switch
        {
            HttpStatusCode.Unauthorized =>
                "LogScale didn't accept the API token (it may be wrong, expired or revoked).",
            HttpStatusCode.Forbidden =>
                "The API token isn't allowed to search this repository. Give it search access to the repository.",
            HttpStatusCode.NotFound =>
                "LogScale doesn't know that address or repository. Check the service address and the repository name.",
            HttpStatusCode.BadRequest =>
                "LogScale rejected the search: " + WatchText.Clip(ErrorText(answer.Body), 200),
            HttpStatusCode.TooManyRequests =>
                $"LogScale is limiting requests{(answer.RetryAfterSeconds is { } r ? $" (it asked for {r} seconds)" : "")}; try a longer check interval.",
            _ when answer.IsRedirect =>
                "LogScale answered with a redirect, which the watch doesn't follow. Use the final https address as the service address.",
            _ when status >= 500 =>
                $"LogScale error {status}; it may be busy or down." +
                (answer.RetryAfterSeconds is { } rs ? $" It asked for {rs} seconds." : ""),
            _ => $"LogScale answered HTTP {status}."
        };
    }

    /// <summary>LogScale's own error text, if the answer was a JSON object with one (for example a syntax error
    /// in the search, which tells the user exactly what to fix); otherwise the body as it came.</summary>
    internal static string ErrorText(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Keys are tried in this order and the first one holding a string wins; a key
                // holding a number or object is skipped.
                foreach (string key in new[] { "message", "error", "errorMessage", "detail" })
                {
                    if (document.RootElement.TryGetProperty(key, out var found) && found.ValueKind == JsonValueKind.String)
                        return found.GetString() ?? string.Empty;
                }
            }
        }
        catch (JsonException)
        {
            // The body isn't JSON at all (some proxies send HTML); it is returned as it came.
        }
        // Both a JSON body without a known key and a body that is not JSON come back unchanged;
        // callers clip it.
        return body;
    }

    public void Dispose() => _http.Dispose();
}
