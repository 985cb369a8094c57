using System.Globalization;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// "A value in a web service's JSON answer": reads one value by its path from the JSON a web
/// address returns and emails when it passes the limit (or equals / stops equalling a text).
/// </summary>
public sealed class JsonValueWatchType : IWatchType
{
    public const string Above = "is above";
    public const string Below = "is below";
    public const string EqualTo = "is";
    public const string NotEqualTo = "is not";
    public static readonly string[] Operators = [Above, Below, EqualTo, NotEqualTo];

    public string Type => "jsonvalue";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "A value in a web service's JSON answer passes a limit",
        "Email when a number or text in the JSON a web address returns passes your limit, and again when it is back.",
        DefaultCheckSeconds: 300,
        MinCheckSeconds: 60,
        Fields:
        [
            new("Url", "Web address", "Text", "", Required: true,
                Hint: "https://..., or http:// only for this PC or an address inside your own network. It must answer JSON to a plain GET."),
            new("Path", "Path of the value", "Text", "", Required: true,
                Hint: "Names separated by dots, array items as [n], for example data.queue.length or items[0].status."),
            new("Operator", "Email me when the value", "Choice", Above, Operators.ToList()),
            new("Value", "Limit or text", "Text", "", Required: true,
                Hint: "A number for 'is above' and 'is below'; any text for 'is' and 'is not'."),
            new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "1", Min: 1, Max: 100),
        ],
        Notice: "One GET per check, no sign-in; answers over 1 MB are not read. A value that is missing from the answer is shown as an error, not as an alert.");

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        var url = ValueUrl.Check(s.Str("Url"));
        if (url is not null) return url;
        var path = JsonPathReader.Parse(s.Str("Path"), out _);
        if (path is not null) return path;
        var op = s.ChoiceIndex("Operator", Operators);
        if (op < 0) return "Choose when to be emailed.";
        if (op < 2 && !SnmpRule.TryNumber(s.Str("Value").Trim(), out _)) return "Enter a number to compare with, such as 100 or 2.5.";
        return s.Str("Value").Length == 0 ? "Enter the text to compare with." : null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new JsonValueRuntime(config);
}

/// <summary>GETs the address, reads the value at the path and judges it, latched over checks in a row.</summary>
public sealed class JsonValueRuntime(WatchConfig config, HttpMessageHandler? handler = null) : IWatchRuntime, IDisposable
{
    public const int MaxBytes = 1_000_000;

    private readonly WatchSettings _s = new(config);
    private readonly HttpClient _http = BoundedHttp.CreateClient(handler);

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var url = _s.Str("Url").Trim();
        if (ValueUrl.Check(url) is { } badUrl) return WatchCheckResult.Error(badUrl);
        if (JsonPathReader.Parse(_s.Str("Path"), out var segments) is { } badPath) return WatchCheckResult.Error(badPath);
        var op = _s.Str("Operator", JsonValueWatchType.Above);
        var limit = _s.Str("Value").Trim();

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("application/json");
        HttpAnswer answer;
        try { answer = await BoundedHttp.SendAsync(_http, request, new Uri(url).Host, ct, MaxBytes, TimeSpan.FromSeconds(30)); }
        catch (WatchCheckException ex) { return WatchCheckResult.Error(ex.Message); }
        if (!answer.IsSuccess) return WatchCheckResult.Error($"The address answered HTTP {(int)answer.Status}.");

        string? value;
        try
        {
            using var document = JsonDocument.Parse(answer.Body);
            if (!JsonPathReader.TryGet(document.RootElement, segments, out var element))
                return WatchCheckResult.Error($"The answer has no value at '{WatchText.Clip(_s.Str("Path"), 80)}'.");
            value = JsonPathReader.ToText(element) ?? "null";
        }
        catch (JsonException)
        {
            return WatchCheckResult.Error("The address didn't answer JSON.");
        }

        bool holds;
        if (op is JsonValueWatchType.Above or JsonValueWatchType.Below)
        {
            if (!SnmpRule.TryNumber(value, out var number) || !SnmpRule.TryNumber(limit, out var bound))
                return WatchCheckResult.Error($"The value '{WatchText.Clip(value, 60)}' isn't a number to compare with {WatchText.Clip(limit, 30)}.");
            holds = op == JsonValueWatchType.Above ? number > bound : number < bound;
        }
        else
        {
            holds = string.Equals(value, limit, StringComparison.Ordinal) == (op == JsonValueWatchType.EqualTo);
        }

        var summary = $"{WatchText.Clip(_s.Str("Path"), 80)} = {WatchText.Clip(value, 80)} (email when it {op} {WatchText.Clip(limit, 40)})";
        return LatchedOutcome.Judge(ctx, _s.Int("ConsecutiveChecks", 1), holds, summary,
            $"the value {op} {WatchText.Clip(limit, 40)}", "the value is back within its limit");
    }

    public void Dispose() => _http.Dispose();
}
