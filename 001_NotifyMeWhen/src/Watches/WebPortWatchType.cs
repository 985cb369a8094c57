/*
 * Probes either a web address or a TCP port on each check and turns the outcome into status text
 * and email events. WebPortWatchType describes the form, checks a config with Uri parsing and
 * anchored, time-limited regexes, and builds a WebPortRuntime. The runtime reads every setting
 * once in its constructor. Each CheckAsync then runs the HTTP or the port probe under a single
 * timeout, times it, and passes the failure flag to an AlertLatch whose Raised or Cleared change
 * decides whether an event is attached. Only the web kind creates an HttpClient, which Dispose
 * releases.
 */
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// "Watch a web page or a computer port": alerts when a web page errors out (status code not in the
/// accepted range, optionally the wrong content) or a TCP port stops answering.
/// Failures and recovery are reported only after N checks in a row the same way, so a single timeout
/// doesn't page anyone.
/// </summary>
public sealed partial class WebPortWatchType : IWatchType
{
    public const string KindWeb = "Web page (HTTP or HTTPS)";
    public const string KindPort = "TCP port";
    public static readonly string[] Kinds = [KindWeb, KindPort];

    /// <summary>
    /// Accepts three-digit codes or code ranges, joined by commas with no spaces. The trailing \z
    /// rejects a final newline that $ would let through. For example, "200-299,304" matches but
    /// "200, 304" does not. The 250 is the match timeout in milliseconds.
    /// </summary>
    [GeneratedRegex(@"^\d{3}(-\d{3})?(,\d{3}(-\d{3})?)*\z", RegexOptions.None, 250)]
    private static partial Regex StatusPattern();

    [GeneratedRegex(@"^[A-Za-z0-9._:\-]{1,253}\z", RegexOptions.None, 250)]   // 250 ms match timeout
    private static partial Regex HostPattern();

    public string Type => "web";

    public WatchTypeInfo GetInfo() => new(
        Type: Type,
        DisplayName: "Web page or port",
        Description: "Email when a web page returns an error or the wrong content, or a TCP port stops answering.",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        DefaultTimeoutSeconds: 5,
        Fields:
        [
            new WatchField("Kind", "Check a", "Choice", KindWeb, [.. Kinds]),
            new WatchField("Target", "Web address, or host name", "Text", "", Hint: "For a web page: https://example.com/health. For a TCP port: the host name or IP address.", Required: true),
            new WatchField("Port", KindPort, "Number", "443", Min: 1, Max: 65535, Hint: "Only used for a TCP port."),
            new WatchField("ExpectStatus", "Accepted HTTP status codes", "Text", "200-399", Hint: "e.g. 200  or  200-299,304. Only for web pages."),
            new WatchField("ExpectText", "Page must contain (optional)", "Text", "", Hint: "Only for web pages. The first 1 MB of the response is searched."),
            new WatchField("TimeoutSeconds", "Give up after (sec)", "Number", "10", Min: 1, Max: 120),
            new WatchField("FailuresToAlert", "Alert after this many failures in a row", "Number", "2", Min: 1, Max: 100, Hint: "Recovery is reported after 2 good checks in a row."),
        ],
        Notice: null);

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        var target = s.Str("Target");
        // ChoiceIndex maps the Kind text to its position in Kinds: 0 is the web kind and 1 the
        // port kind. Any other result is refused.
        switch (s.ChoiceIndex("Kind", Kinds))
        {
            case 0:     // web page
                // Uri.TryCreate also accepts absolute file: or ftp: addresses, so the scheme test
                // is what limits the watch to HTTP and HTTPS.
                if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || !(uri.Scheme is "http" or "https"))
                    return "Enter a full web address starting with http:// or https://.";
                if (!string.IsNullOrEmpty(uri.UserInfo))
                    return "Don't put a user name or password in the address.";
                // ParseStatuses relies on this shape, because it calls int.Parse on each piece
                // with no fallback.
                if (!SafeRegex(StatusPattern(), s.Str("ExpectStatus", "200-399")))
                    return "Accepted status codes look like 200  or  200-299,304.";
                break;
            case 1:     // TCP port
                if (!SafeRegex(HostPattern(), target))
                    return "Host must be a host name or IP address (no spaces or slashes).";
                break;
            default:
                return "Choose what to check.";
        }
        return null;
    }

    /// <summary>A regex timeout counts as no match.</summary>
    private static bool SafeRegex(Regex regex, string value)
    {
        // If a value takes longer than the 250 ms limit, the user sees the same invalid-input
        // message instead of an exception leaving Validate.
        try { return regex.IsMatch(value); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new WebPortRuntime(config);
}

public sealed class WebPortRuntime : IWatchRuntime, IDisposable
{
    private readonly bool _web;
    private readonly string _target;
    private readonly int _port;
    private readonly List<(int Min, int Max)> _accepted;
    private readonly string _expectText;
    private readonly TimeSpan _timeout;
    private readonly AlertLatch _latch;
    private readonly HttpClient? _http;

    public WebPortRuntime(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // Kind is matched by its exact text. A missing Kind defaults to the web label, and any
        // other text selects the port probe.
        _web = s.Str("Kind", WebPortWatchType.KindWeb) == WebPortWatchType.KindWeb;
        _target = s.Str("Target");
        _port = s.Int("Port", 443);
        _expectText = s.Str("ExpectText");
        // Out-of-range timeouts are clamped, so 0 becomes 1 second and 500 becomes 120 seconds.
        _timeout = TimeSpan.FromSeconds(Math.Clamp(s.Int("TimeoutSeconds", 10), 1, 120));
        // The first argument is the number of failures in a row that raise the alert; Max turns 0
        // or a negative value into 1. The 2 matches the form hint that recovery needs two good
        // checks.
        _latch = new AlertLatch(Math.Max(1, s.Int("FailuresToAlert", 2)), 2);
        // The port kind never reads _accepted; passing "" just gives it the default range.
        _accepted = _web ? ParseStatuses(s.Str("ExpectStatus", "200-399")) : ParseStatuses("");
        if (_web)
        {
            // The connect phase gets the whole per-check budget, and up to five redirects are
            // followed before the final status is judged.
            _http = new HttpClient(new System.Net.Http.SocketsHttpHandler { ConnectTimeout = _timeout, AllowAutoRedirect = true, MaxAutomaticRedirections = 5 })
            {
                Timeout = Timeout.InfiniteTimeSpan,     // one per-check budget covers connect, headers and body
            };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("NotifyMeWhen-Watch/1.0");
        }
    }

    /// <summary>Parses "200-399,304" into ranges; an empty list falls back to 200-399.</summary>
    internal static List<(int Min, int Max)> ParseStatuses(string text)
    {
        var ranges = new List<(int, int)>();
        // Pieces are trimmed and empty ones dropped. For example, "200-299, 304" gives (200,299)
        // and (304,304), since a single code becomes a range of itself.
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bits = part.Split('-');
            var min = int.Parse(bits[0], System.Globalization.CultureInfo.InvariantCulture);
            var max = bits.Length > 1 ? int.Parse(bits[1], System.Globalization.CultureInfo.InvariantCulture) : min;
            ranges.Add((min, max));
        }
        return ranges.Count > 0 ? ranges : [(200, 399)];
    }

    /// <summary>
    /// Both ends are inclusive: 399 passes the default (200,399) range and 400 fails it.
    /// </summary>
    internal static bool StatusAccepted(IEnumerable<(int Min, int Max)> accepted, int status) =>
        accepted.Any(r => status >= r.Min && status <= r.Max);

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The stopwatch covers the whole probe, including time spent failing or timing out.
        var (ok, detail) = _web ? await CheckWebAsync(ct) : await CheckPortAsync(ct);
        sw.Stop();
        var ms = (int)sw.Elapsed.TotalMilliseconds;
        var what = _web ? _target : $"{_target}:{_port}";
        // The elapsed time appears only in a successful summary; a failure shows just its reason.
        var summary = ok ? $"{detail} in {ms} ms" : detail;

        // Only a Raised or Cleared change attaches an email event. Otherwise the status follows
        // Active, so a failure that continues after the alert keeps the Alert status without
        // sending another email.
        return _latch.Update(!ok) switch
        {
            LatchChange.Raised => WatchCheckResult.Alert(summary,
                [WatchText.Alert(ctx, what + " is failing", [detail])]),
            LatchChange.Cleared => WatchCheckResult.Ok(summary,
                [WatchText.Alert(ctx, what + " is working again", [$"{summary}"])]),
            _ => _latch.Active ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary),
        };
    }

    private async Task<(bool Ok, string Detail)> CheckWebAsync(CancellationToken ct)
    {
        HttpResponseMessage response;
        // The linked source cancels when the caller cancels or when _timeout passes, whichever
        // comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_timeout);
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is read only when
            // content must be checked, and then only up to MaxBodyChars.
            response = await _http!.GetAsync(_target, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        }
        // a timeout is when the operation's OWN deadline fired - i.e. when our cancellation wasn't asked for
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return (false, "timed out after " + WatchText.Duration(_timeout)); }
        catch (HttpRequestException e) when (e.InnerException is TimeoutException) { return (false, "timed out after " + WatchText.Duration(_timeout)); }
        catch (HttpRequestException e) when (e.InnerException is System.Net.Sockets.SocketException se)
        {
            // Prefixes the friendlier socket wording to the exception's own message.
            return (false, $"{WatchText.FriendlySocket(se)}: {e.Message}");
        }
        catch (HttpRequestException e) { return (false, e.Message); }

        using (response)
        {
            // The status is judged before any body is read. Trim removes the trailing space when
            // ReasonPhrase is empty, giving for example "HTTP 503 Service Unavailable" or "HTTP
            // 503".
            if (!StatusAccepted(_accepted, (int)response.StatusCode))
                return (false, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}".Trim());

            // With no expected text, an accepted status alone counts as success.
            if (_expectText.Length == 0)
                return (true, $"HTTP {(int)response.StatusCode}");

            var body = "";
            // This read uses the linked timeout token, so the same per-check budget bounds the
            // body. Any failure leaves body empty and the check reports the content as missing.
            try { body = await ReadLimitedAsync(response, cts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (HttpRequestException) { }
            catch (IOException) { }
            // The comparison is ordinal and ignores case. Text that appears only after the first
            // 1,000,000 characters is reported as missing.
            return body.Contains(_expectText, StringComparison.OrdinalIgnoreCase)
                ? (true, $"HTTP {(int)response.StatusCode}, contains \"{_expectText}\"")
                : (false, $"HTTP {(int)response.StatusCode}, but doesn't contain \"{_expectText}\"");
        }
    }

    /// <summary>
    /// Counts decoded characters, not bytes.
    /// </summary>
    private const int MaxBodyChars = 1_000_000;

    /// <summary>Reads at most MaxBodyChars characters of a response body for the expected-content check.</summary>
    private static async Task<string> ReadLimitedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        // The full buffer of 1,000,000 chars is allocated on every content check, whatever the
        // body's size.
        var buffer = new char[MaxBodyChars];
        // ReadBlockAsync keeps reading until the buffer is full or the stream ends, so read is
        // below the maximum only when the whole body fits.
        var read = await reader.ReadBlockAsync(buffer.AsMemory(), ct);
        return new string(buffer, 0, read);
    }

    private async Task<(bool Ok, string Detail)> CheckPortAsync(CancellationToken ct)
    {
        try
        {
            // Uses the same budget pattern as the web probe: the caller's token or _timeout,
            // whichever fires first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_timeout);
            using var client = new System.Net.Sockets.TcpClient();
            var connect = client.ConnectAsync(_target, _port, cts.Token).AsTask();
            try { await connect; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return (false, "timed out after " + WatchText.Duration(_timeout)); }
            // Success means only that the TCP connection was accepted; no data is sent or read.
            return (true, $"{_target}:{_port} is answering");
        }
        catch (System.Net.Sockets.SocketException e) { return (false, WatchText.FriendlySocket(e)); }
        catch (Exception e) { return (false, e.Message); }
    }

    /// <summary>
    /// A port runtime has no HttpClient, so Dispose does nothing for it.
    /// </summary>
    public void Dispose() => _http?.Dispose();
}
