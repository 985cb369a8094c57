using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using Microsoft.Data.Sqlite;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Boils a web page down to its text, watches that text, and says what changed in it</summary>
/// <remarks>
/// A watch fetches the page's own HTML, normalises it (restricted to a CSS selector, the
/// region between two pieces of text, or the region its regular expression captures), removes
/// noise and any lines the person asked to ignore, and keeps a hash of the result together
/// with the last version of the text (<c>pageText</c>). It notifies when the hash differs from
/// the last one; when <b>Include the changed text</b> is on, the alert, Teams and Slack get
/// the before and after. A site that refuses (HTTP 403, 429, or 503 with <c>Retry-After</c>) is
/// left alone for a while, and after <see cref="RefusalsBeforeClearError"/> of those in a row
/// the detail text says so out loud rather than just reporting the last status code again.
/// </remarks>
public sealed class PageChangeRuntime : IWatchRuntime, IDisposable
{
    private const string HashKey = "pageHash";
    private const string TextKey = "pageText";
    /// <summary>
    /// The watch's state mark: the text form this build compares is "2" (the watched part
    /// alone, noise removed). A watch whose stored hash was made by an older build carries
    /// a hash of the whole page; the first check under this build compares that hash with the
    /// page's normalised text and then keeps the watched part's hash instead.
    /// </summary>
    private const string FormatKey = "pageFormat";
    private const string Format = "2";
    /// <summary>What is kept of a changed text to fit the watch's text column, in characters.</summary>
    public const int MaxRememberedChars = 200_000;
    /// <summary>How many refusals in a row earn the detail text's "check the site's terms" sentence.</summary>
    public const int RefusalsBeforeClearError = 3;

    /// <summary>An upper bound for waiting out a bad answer: a whole day.</summary>
    /// <remarks>
    /// A site's <c>Retry-After</c> is trusted up to this, and the exponential back-off can't go
    /// past it whatever the check period is set to.
    /// </remarks>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(24);
    /// <summary>How long a bad answer makes this watch stop trying, counting from now.</summary>
    /// <remarks>
    /// The watch's
    /// own check period when that is longer than five minutes (a watch checked once a day
    /// doesn't reset five minutes after a refusal), five minutes otherwise, doubled once for
    /// every refusal in a row; <c>Retry-After</c> takes precedence, kept between five minutes
    /// and <see cref="MaxBackoff"/>.
    /// </remarks>
    private int _refusals;
    /// <summary>
    /// This state lives in the runtime instance, so the back-off lasts only as long as this object
    /// does.
    /// </summary>
    private DateTimeOffset? _backoffUntil;
    private string? _backoffDetail;

    /// <summary>"NotifyMeWhen-PageWatch / the assembly's version (+ this project's address)".</summary>
    public static string UserAgent { get; } = "NotifyMeWhen-PageWatch/"
        + (typeof(PageChangeRuntime).Assembly.GetName().Version?.ToString(3) ?? "1.0")
        + " (+https://www.notifymewhen.example)";

    // The watch's saved settings.
    private readonly PageWatchServices _services;
    private readonly string _url;
    private readonly string _mode;
    private readonly string _selector;
    private readonly string _start, _end;
    private readonly Regex? _region;
    private readonly string? _setupError;
    private readonly bool _strip;
    private readonly bool _excerpt;
    private readonly bool _teams, _slack, _ai;
    private readonly NoiseFilter _filter;

    /// <summary>The client to read with. Created per watch, not per check: its handler pools connections.</summary>
    private readonly HttpClient _http;

    /// <summary>A watch with no history, webhooks or saved settings, for tests and test runs; <paramref name="handler"/> replaces the HTTP handler.</summary>
    public PageChangeRuntime(WatchConfig config, HttpMessageHandler? handler = null)
        : this(config, new PageWatchServices
        {
            History = new MemoryPageChangeHistory(),
            Webhooks = new NoWebhooks(),
            LoadSettings = () => new DeliverySettings(),
            Http = handler
        })
    {
    }

    /// <summary>What every watch needs; <paramref name="services"/>'s history, posts and settings are what it uses.</summary>
    public PageChangeRuntime(WatchConfig config, PageWatchServices services)
    {
        _services = services;
        var settings = new WatchSettings(config);
        _url = settings.Str("Url");
        _mode = PageChangeWatchType.ModeOf(settings);
        _selector = settings.Str("Selector");
        _start = settings.Str("StartText");
        _end = settings.Str("EndText");
        _strip = settings.Bool("StripMarkup", true);
        _excerpt = settings.Bool("IncludeExcerpt", false);
        _teams = settings.Bool("PostTeams", false);
        _slack = settings.Bool("PostSlack", false);
        // The AI summary works from the before and after excerpts, so it is only on when the
        // changed text is included.
        _ai = settings.Bool("AiSummary", false) && _excerpt;
        _filter = NoiseFilter.Create(settings.Bool("IgnoreNoise", true),
            config.Settings?.GetValueOrDefault("IgnorePatterns"));
        if (_mode == "Regular expression")
        {
            var pattern = settings.Str("Region");
            if (!string.IsNullOrEmpty(pattern))
            {
                try
                {
                    // Singleline lets "." cross line breaks in the normalised page text. The
                    // timeout turns a runaway pattern into the RegexMatchTimeoutException handled
                    // in CheckAsync.
                    _region = new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.Singleline | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
                }
                catch (ArgumentException)
                {
                    _setupError = "The regular expression of this watch isn't valid: edit the watch.";
                }
            }
        }
        // A handler passed in belongs to the caller, so disposing this client must not dispose it.
        // The client built here owns its own handler.
        _http = services.Http is null
            ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5 })
            : new HttpClient(services.Http, disposeHandler: false);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
    }

    /// <summary>Text with its markup removed (when <paramref name="stripMarkup"/> is set), space-collapsed and trimmed.</summary>
    /// <param name="html">The page's HTML.</param>
    /// <param name="stripMarkup">When set, noise blocks such as <c>script</c> and <c>style</c> and the tags are removed and the entities decoded.</param>
    internal static string Normalize(string html, bool stripMarkup)
    {
        var text = html;
        if (stripMarkup)
        {
            text = PageChangeWatchType.NoiseBlocks().Replace(text, " ");
            text = PageChangeWatchType.Tags().Replace(text, " ");
            text = WebUtility.HtmlDecode(text);
        }
        return PageChangeWatchType.Spaces().Replace(text, " ").Trim();
    }

    /// <summary>Uppercase hex SHA-256 of the UTF-8 bytes, so a watch's last reading survives a restart.</summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // An invalid pattern is detected once, in the constructor, and then reported on every
        // check without fetching.
        if (_setupError is not null) return WatchCheckResult.Error(_setupError);
        if (!Uri.TryCreate(_url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return WatchCheckResult.Error("The web address of this watch isn't valid: edit the watch.");
        var host = uri.Host;
        // Test runs ignore the back-off so a person can try a watch at once. They still go through
        // FetchAsync, so a refusal during a test counts towards the run and extends it.
        if (!ctx.IsTest && _backoffUntil is { } until && now < until)
            return WatchCheckResult.Error(_backoffDetail ?? $"Waiting until {Local(until)} before looking at {host} again.");
        var body = await FetchAsync(uri, host, ctx.Config.CheckSeconds, now, ct);
        if (body.Error is not null) return WatchCheckResult.Error(body.Error);

        List<string> watched;
        string? part = null;
        try {
            switch (_mode)
            {
                case "CSS selector":
                    List<string>? selected;
                    try {
                        selected = PageText.Css(body.Body, _selector); }
                    catch (Exception ex) when (ex is AngleSharp.Dom.DomException or ArgumentException or InvalidOperationException)
                    {
                        return WatchCheckResult.Error("The CSS selector of this watch isn't valid: edit the watch.");
                    }
                    // A null result means the selector matched nothing. This is reported as a
                    // layout change rather than hashed as empty text.
                    if (selected is null)
                        return WatchCheckResult.Error("Nothing on the page matches the CSS selector any more (the page layout may have changed).");
                    watched = selected;
                    break;
                case "Between two texts":
                    var between = PageText.Between(
                        PageText.ToLines(body.Body, _strip),
                        _start, _end);
                    // A null result means the start text, or the end text after it, wasn't found.
                    if (between is null)
                        return WatchCheckResult.Error("The start text (or the end text after it) isn't on the page any more (the page may have changed its wording).");
                    watched = between;
                    break;
                case "Regular expression":
                    if (_region is not null)
                    {
                        var plain = Normalize(body.Body, _strip);
                        var m = _region.Match(plain);
                        if (!m.Success) return WatchCheckResult.Error("The part you asked to watch isn't on the page any more (the page layout may have changed).");
                        // When the pattern has a first capture group that took part in the match,
                        // only that group is watched. Otherwise the whole match is used, e.g.
                        // "Price: (\d+)" watches just the digits.
                        part = m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value;
                        watched = [part];
                        break;
                    }
                    // This branch covers a regular-expression watch with an empty pattern. It
                    // falls back to watching the whole page, like the default mode.
                    watched = PageText.ToLines(body.Body, _strip);
                    part = Normalize(body.Body, _strip);
                    break;
                default:
                    watched = PageText.ToLines(body.Body, _strip);
                    part = Normalize(body.Body, _strip);
                    break;
            }
            watched = _filter.Apply(watched);
        } catch (RegexMatchTimeoutException) {
            return WatchCheckResult.Error("Reading the page took too long. Use a simpler expression or ignore pattern.");
        }
        var words = PageDiff.Words(watched);
        // The hash covers the words joined by single spaces, so a change only in line breaks or
        // spacing between words doesn't count as a change. The stored text keeps the lines so the
        // diff can count them.
        var hash = Hash(string.Join(' ', words));
        var text = string.Join('\n', watched);
        // The cut applies only to the remembered text. The hash above was taken over the full
        // text, so a change past 200,000 characters is still detected, but the diff only sees the
        // first part.
        if (text.Length > MaxRememberedChars) text = text[..MaxRememberedChars];
        var previousHash = ctx.State.Get(HashKey);
        var previousText = ctx.State.Get(TextKey);
        // A hash made by an older build is of the whole normalised page; when it still
        // matches, nothing changed. Otherwise the change is reported without a before and
        // after, since the kept text was in the other form.
        var converting = previousHash is not null && ctx.State.Get(FormatKey) != Format;
        // The new hash, text and format mark are stored before any comparison is made. Every
        // return below, including "No change.", leaves the state in the current form, so
        // conversion happens only once.
        ctx.State.Set(HashKey, hash);
        ctx.State.Set(TextKey, text);
        if (ctx.State.Get(FormatKey) != Format) ctx.State.Set(FormatKey, Format);
        if (previousHash is null) return WatchCheckResult.Ok($"Watching. {text.Length:N0} characters of text in the watched part right now.");
        if (converting)
        {
            // The part is only set in regular-expression mode and the whole-page modes. For a CSS
            // selector or between-texts watch it is null, so converting always reports a change,
            // without a before and after.
            if (part is not null && Hash(part) == previousHash)
                return WatchCheckResult.Ok("No change.");
            // The kept text was written in the older form. A word diff against it would show
            // spurious changes, so it is dropped and ReportChangeAsync uses its no-before/after
            // wording.
            previousText = null;
        }
        else if (previousHash == hash)
        {
            return WatchCheckResult.Ok("No change.");
        }
        return await ReportChangeAsync(ctx, now, uri, previousText, watched, ct);
    }

    /// <summary>Describes a change, optionally keeps it (history first, then webhooks), and returns the result.</summary>
    private async Task<WatchCheckResult> ReportChangeAsync(WatchContext ctx, DateTimeOffset now, Uri uri, string? previousText, List<string> lines, CancellationToken ct)
    {
        // The query string and fragment are dropped from the address shown in the alert and posts.
        var page = uri.GetLeftPart(UriPartial.Path);
        var notes = new List<string>();
        DiffView? view = null;
        string summary;
        if (previousText is null)
        {
            summary = "The text changed.";
            notes.Add("The earlier text wasn't kept by the previous version of NotifyMeWhen, so there is no before/after this time.");
        }
        else
        {
            var previousLines = PageText.SplitLines(previousText);
            var pieces = PageDiff.Diff(PageDiff.Words(previousLines), PageDiff.Words(lines));
            view = PageDiff.Render(pieces);
            summary = ChangeSummary.Describe(pieces, PageDiff.CountLines(previousLines, lines), _excerpt);
        }

        if (_ai && view is not null && !ctx.IsTest)
        {
            var summarised = await ChangeSummaries.ResolveAsync(
                true, _services, ctx.Config.Name, view.OldExcerpt, view.NewExcerpt, summary, ct);
            summary = summarised.Summary;
            if (summarised.Note is not null) notes.Add(summarised.Note);
        }

        // Keep the change first; the posts below can fail independently, and their lines
        // say so in the same result.
        if (!ctx.IsTest && ctx.Config.Id.Length > 0)
            try { _services.History.Add(ctx.Config.Id, now, summary, view?.OldExcerpt ?? string.Empty, view?.NewExcerpt ?? string.Empty, 200); }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
            {
                Serilog.Log.Warning("Page watch {Name}: could not keep the change in its history ({Error})", ctx.Config.Name, ex.GetType().Name);
            }

        if (!ctx.IsTest && (_teams || _slack))
            notes.AddRange(await PostAsync(ctx, page, summary, view, ct));

        var lead = _excerpt ? "the page changed: " + summary.TrimEnd('.') : "the page changed";
        var details = new List<string> { "Page: " + page, "What changed: " + summary };
        details.AddRange(notes);
        var evt = WatchText.Alert(ctx, lead, details);
        if (_excerpt && view is not null)
            evt = evt with { Html = InsertBeforeFooter(evt.Html, PageDiff.SideBySideHtml(view)) };
        var detail = WatchText.Clip(
            "The page changed: " + summary
            + (notes.Count > 0 ? " " + string.Join(" ", notes) : string.Empty), 600);
        return WatchCheckResult.Ok(detail, [evt]);
    }

    /// <summary>Puts a block into the alert's HTML before its final footer paragraph, so the excerpt sits with the rest of the details.</summary>
    private static string InsertBeforeFooter(string html, string block)
    {
        // The last paragraph with that exact style is taken as the footer. When none is found, the
        // block is appended at the end.
        var at = html.LastIndexOf("<p style=\"color:#666\">", StringComparison.Ordinal);
        return at < 0 ? html + block : string.Concat(html.AsSpan(0, at), block, html.AsSpan(at));
    }

    /// <summary>Posts the change to Teams and Slack, and returns what couldn't be posted (or no address was saved).</summary>
    private async Task<List<string>> PostAsync(WatchContext ctx, string page, string summary, DiffView? view, CancellationToken ct)
    {
        var notes = new List<string>();
        DeliverySettings settings;
        try { settings = _services.LoadSettings(); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
        {
            Serilog.Log.Warning("Page watch {Name}: could not read the delivery settings ({Error})", ctx.Config.Name, ex.GetType().Name);
            return ["Teams/Slack: the delivery settings could not be read."];
        }
        var message = new WebhookMessage(ctx.Config.Name + ": the page changed", summary, null,
            ["Page: " + page, "From " + ctx.MachineName])
        {
            Facts = _excerpt && view is not null
                ? [new KeyValuePair<string, string>("Before", view.OldExcerpt),
                   new KeyValuePair<string, string>("After", view.NewExcerpt)]
                : null
        };
        foreach (var kind in new[] { WebhookKind.Teams, WebhookKind.Slack })
        {
            // Each channel is skipped unless its own setting is on. A missing address becomes a
            // note rather than an error.
            if (kind == WebhookKind.Teams ? !_teams : !_slack) continue;
            var channel = kind == WebhookKind.Slack ? "Slack" : "Teams";
            var url = DeliveryWebhooks.Resolve(kind, null, settings);
            if (url is null) { notes.Add(channel + ": no default " + channel + " webhook is saved in File > Delivery Settings."); continue; }
            // Each post gets its own 60-second limit linked to the caller's token.
            using var postTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            postTimeout.CancelAfter(TimeSpan.FromSeconds(60));
            try
            {
                await _services.Webhooks.PostAsync(kind, url, message.ToJson(kind), postTimeout.Token);
            }
            catch (DeliveryException ex) {
           notes.Add(channel + ": " + ex.Message); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { notes.Add(channel + ": the webhook didn't answer in time."); }
        }
        return notes;
    }

    /// <summary>Gets the page, reads its text, and turns the answer into something checkable.</summary>
    /// <remarks>
    /// A refusal (HTTP 403, 429, or 503 with <c>Retry-After</c>) starts a back-off; any other
    /// answer clears it. A connection failure or another bad status code is reported as an error.
    /// </remarks>
    private async Task<Fetched> FetchAsync(Uri uri, string host, int checkSeconds, DateTimeOffset now, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        HttpResponseMessage response;
        try
        {
            // Reading headers first lets the body be streamed and stopped at the size limit,
            // instead of being buffered whole.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException ex) {
         return new Fetched(null, $"Can't reach {host}: {WatchText.Clip(ex.InnerException?.Message ?? ex.Message, 160)}"); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return new Fetched(null, $"{host} didn't answer in time."); }

        using (response)
        {
            var code = (int)response.StatusCode;
            // 429, and 503 with Retry-After, mean "wait"; 403 is a refusal too.
            var throttled = code == 429 || (code == 503 && response.Headers.RetryAfter is not null);
            if (throttled || code == 403)
                return new Fetched(null, Refused(host, code, RetryAfter(response, now), checkSeconds, now));
            // Any answer that isn't a refusal resets the run, including a 404 or a 500. The next
            // refusal therefore starts again from a single period and the short wording.
            _refusals = 0; _backoffUntil = null; _backoffDetail = null;
            if (code is < 200 or >= 300)
                return new Fetched(null, $"{host} answered HTTP {code}.");
            Stream stream;
            try { stream = await response.Content.ReadAsStreamAsync(ct); }
            catch (HttpRequestException ex) {
             return new Fetched(null, $"Can't read the page from {host}: {WatchText.Clip(ex.InnerException?.Message ?? ex.Message, 160)}"); }
            catch (IOException ex) {
             return new Fetched(null, $"Can't read the page from {host}: {WatchText.Clip(ex.Message, 160)}"); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return new Fetched(null, $"{host} didn't send the page in time."); }
            await using (stream)
            {
                try
                {
                    using var body = new MemoryStream();
                    var buffer = new byte[16_384];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                    {
                        body.Write(buffer, 0, read);
                        // The limit is 2,000,000 bytes of raw body, checked after each 16 KB
                        // chunk. The stream can therefore run one chunk over before stopping.
                        if (body.Length > 2_000_000) return new Fetched(null, $"{host} sent more than {2:0.#} MB, which is more than a watch reads.");
                    }
                    // GetBuffer avoids copying, and the explicit length keeps the unused capacity
                    // out of the decoded text. The body is always decoded as UTF-8, whatever the
                    // response declares.
                    return new Fetched(Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length), null);
                }
                catch (HttpRequestException ex) {
                 return new Fetched(null, $"Can't read the page from {host}: {WatchText.Clip(ex.InnerException?.Message ?? ex.Message, 160)}"); }
                catch (IOException ex) {
                 return new Fetched(null, $"Can't read the page from {host}: {WatchText.Clip(ex.Message, 160)}"); }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return new Fetched(null, $"{host} didn't send the page in time."); }
            }
        }
    }

    /// <summary>What one bad answer earns: how long to stop asking, and what this watch says about the site.</summary>
    /// <returns>The detail text for the watch.</returns>
    private string Refused(string host, int code, TimeSpan? retryAfter, int checkSeconds, DateTimeOffset now)
    {
        _refusals++;
        // The back-off starts from the watch's own check period, at least five minutes, and
        // doubles with every refusal in a row.
        var period = TimeSpan.FromSeconds(Math.Max(300, checkSeconds));
        var wait = retryAfter
                   ?? TimeSpan.FromTicks(period.Ticks * (1L << Math.Min(_refusals - 1, 10)));
        // This floor also catches a Retry-After of zero or one in the past: RetryAfter returns
        // zero for those, and this line raises it to five minutes.
        if (wait < TimeSpan.FromMinutes(5)) wait = TimeSpan.FromMinutes(5);
        // Even at a shift of 10 the doubling passes a day quickly (300 s × 1024 ≈ 3.5 days), so
        // this cap is what normally bounds a long run of refusals.
        if (wait > MaxBackoff) wait = MaxBackoff;
        _backoffUntil = now + wait;
        var reason = code switch { 429 => "HTTP 429 (too many requests)", 503 => "HTTP 503 (busy, with Retry-After)", _ => $"HTTP {code}" };
        // From the third refusal in a row on, the detail asks the person to check the site's terms
        // instead of repeating the status. The same text is returned while the back-off lasts.
        _backoffDetail = _refusals >= RefusalsBeforeClearError
            ? $"The site is refusing automated checks: {host} answered {reason} {_refusals} times in a row. NotifyMeWhen won't try harder; it looks again after {Local(_backoffUntil.Value)}. Check the site's terms, ask its owner, or watch another page."
            : $"{host} answered {reason}. NotifyMeWhen waits until {Local(_backoffUntil.Value)} before looking again.";
        return _backoffDetail;
    }

    /// <summary><c>Retry-After</c> from a response: its seconds, or the time until its date; null when there is none.</summary>
    internal static TimeSpan? RetryAfter(HttpResponseMessage response, DateTimeOffset now)
    {
        var header = response.Headers.RetryAfter;
        // A negative delta is treated as zero. The five-minute floor in Refused then applies.
        if (header?.Delta is { } delta) return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        if (header?.Date is { } at) return at > now ? at - now : TimeSpan.Zero;
        return null;
    }

    /// <summary>Local time, for a detail a person reads.</summary>
    private static string Local(DateTimeOffset utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    public void Dispose() => _http.Dispose();

    /// <summary>What one read of a page amounts to: its text, or why there is none.</summary>
    private sealed record Fetched(string? Body, string? Error);
}
