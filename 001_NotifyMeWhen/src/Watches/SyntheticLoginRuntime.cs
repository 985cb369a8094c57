/*
 * Runs one sign-in check per call and turns its outcome into status text and emails. CheckAsync
 * refuses incomplete settings or an unusable password, then awaits RunAsync for a Result. It feeds
 * that Result's failure flag into a PersistentLatches set that is loaded from and saved back to
 * the watch context, and emails only when the latch is raised or cleared. The constructor reads
 * every setting once into readonly fields, and _settingsOk summarises them. A StepFailure carries
 * a failed step and its HTTP status, and Fail turns it into a Result after Scrub has redacted and
 * shortened the message.
 */
using System.Globalization;
using System.Net;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Signs in with its own HTTP client, checks the page it lands on, and emails once when signing in or checking
/// goes wrong for several checks in a row - and once when it works again.
/// </summary>
public sealed partial class SyntheticLoginRuntime : IWatchRuntime
{
    public const int MaxPageBytes = 1_000_000;
    public const int MaxRedirects = 5;
    public const int MaxFormFields = 60;

    /// <summary>
    /// These step names appear in alerts and summaries as "Failed at …", so they are written as
    /// plain words.
    /// </summary>
    public const string StepLoginPage = "login page";
    public const string StepSubmit = "login submit";
    public const string StepCheckPage = "check page";
    public const string StepText = "text on the check page";
    public const string StepSlow = "total time";

    /// <summary>
    /// RequestLimit is only the default per-request time, which the constructor lets a caller
    /// replace; HardLimit is always 90 seconds.
    /// </summary>
    private static readonly TimeSpan RequestLimit = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HardLimit = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Key of the single latch kept in the watch context; it is active while the sign-in keeps
    /// failing.
    /// </summary>
    private const string FailingLatch = "failing";

    private readonly Uri? _login;
    private readonly Uri? _check;
    private readonly string _userField;
    private readonly string _passField;
    private readonly string _user;
    private readonly string _password;
    private readonly string _mustContain;
    private readonly string _mustNotContain;
    private readonly List<string> _hidden;
    private readonly bool _allowOtherHost;
    private readonly bool _settingsOk;
    private readonly int _maxSeconds;

    /// <summary>Null in production: a SocketsHttpHandler is made per check.</summary>
    private readonly HttpMessageHandler? _handler;
    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _requestLimit;
    private readonly TimeSpan _hardLimit;
    private readonly PersistentLatches _latches;

    /// <summary>
    /// The handler, clock and requestLimit parameters let a caller replace the network, the time
    /// source and the per-request limit; without them, production values are used.
    /// </summary>
    public SyntheticLoginRuntime(WatchConfig config, HttpMessageHandler? handler = null, Func<DateTimeOffset>? clock = null, TimeSpan? requestLimit = null)
    {
        var settings = new WatchSettings(config);
        _handler = handler;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _requestLimit = requestLimit ?? RequestLimit;
        _hardLimit = HardLimit;
        _userField = settings.Str("UserFieldName", "username");
        _passField = settings.Str("PassFieldName", "password");
        _user = settings.Str("UserName", "");
        _password = settings.Str("Password", "");
        _mustContain = settings.Str("MustContain", "");
        _mustNotContain = settings.Str("MustNotContain", "");
        _allowOtherHost = settings.Bool("AllowOtherHost", false);
        // A stored value outside 1..100 is clamped, e.g. 500 becomes 100, instead of failing the
        // watch.
        _maxSeconds = Math.Clamp(settings.Int("MaxSeconds", 15), 1, 100);
        // The problem text is dropped here: _hidden holds whatever names were read before parsing
        // stopped.
        SyntheticLoginWatchType.ParseHiddenFields(settings.Str("HiddenFields", ""), out _hidden);
        // The ConsecutiveFailures setting, clamped to 1..20, goes to the latch set, which decides
        // when failures in a row raise the alert.
        _latches = new PersistentLatches(Math.Clamp(settings.Int("ConsecutiveFailures", 2), 1, 20), 1);

        // An address is parsed only when ValueUrl.Check reports no problem; otherwise the field
        // stays null and _settingsOk comes out false.
        if (ValueUrl.Check(settings.Str("Url", "")) is null) { Uri.TryCreate(settings.Str("Url", ""), UriKind.Absolute, out _login); }
        if (ValueUrl.Check(settings.Str("CheckUrl", "")) is null) { Uri.TryCreate(settings.Str("CheckUrl", ""), UriKind.Absolute, out _check); }

        // Requires both addresses, the must-contain text, a user name and valid field names. The
        // check page must also share the login page's site, unless AllowOtherHost is on.
        _settingsOk = _login is not null && _check is not null &&
                      _mustContain.Length > 0 && _user.Length > 0 &&
                      SyntheticLoginWatchType.IsFieldName(_userField) && SyntheticLoginWatchType.IsFieldName(_passField) &&
                      (_allowOtherHost || SyntheticUrl.SameSite(_login!, _check!));
    }

    // ---------------------------------------------------------------- one check

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Checked before any request, so a watch with broken settings never tries to sign in.
        if (!_settingsOk)
        {
            return WatchCheckResult.Error("The watch settings are incomplete. Open the watch and check the addresses, the field names and the text.");
        }
        // An empty password, or one equal to the eight-asterisk string, is refused before anything
        // is sent.
        if (_password.Length == 0 || _password == "********")
        {
            return WatchCheckResult.Error("The password can't be read on this PC. Open the watch and enter it again.");
        }

        Result result = await RunAsync(ct);

        // The latch is loaded just before Update and saved right after it, so the failure count
        // carries over between checks through ctx.
        _latches.Load(ctx);
        LatchChange change = _latches.Update(FailingLatch, !result.Ok);
        _latches.Save(ctx);

        var events = new List<WatchEvent>();
        string site = _login!.Host;
        string took = result.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        // Only a raised or cleared latch adds an email; every other check adds no event.
        if (change == LatchChange.Raised)
        {
            var lines = new List<string>
            {
                $"Site: {site}",
                $"Failed at: {result.Step}"
            };
            if (result.Status is { } status) { lines.Add($"HTTP status: {status}"); }
            // The ! relies on a raised latch coming from a failed Result, which carries a message.
            lines.Add(result.Message!);
            events.Add(WatchText.Alert(ctx, "the sign-in check is failing", lines));
        }
        else if (change == LatchChange.Cleared)
        {
            events.Add(WatchText.Alert(ctx, "the sign-in check works again", new[]
            {
                $"Site: {site}",
                $"Signed in and checked the page in {took} s."
            }));
        }

        if (result.Ok)
        {
            return WatchCheckResult.Ok($"Signed in and checked the page in {took} s.", events);
        }
        // For example: "Failed at login submit (HTTP 403): The site answered HTTP 403."
        string summary = $"Failed at {result.Step}" + (result.Status is { } s ? $" (HTTP {s})" : "") + $": {result.Message}";
        // Until the threshold is reached, a failure still reports Ok and says an email follows if
        // it continues; once the latch is active, it reports Alert.
        return _latches.IsActive(FailingLatch)
            ? WatchCheckResult.Alert(summary, events)
            : WatchCheckResult.Ok(summary + " An email is sent when it keeps failing.", events);
    }

    private Result Fail(StepFailure ex, TimeSpan elapsed)
    {
        return new Result(ex.Step, Scrub(ex.Message), ex.Status, elapsed);
    }

    private string Scrub(string text)
    {
        // The password and the user name are redacted before the text is clipped to 300
        // characters, so neither reaches an email or the status text.
        return WatchText.Clip(CloudText.Redact(text, _password, _user), 300);
    }

    /// <summary>
    /// Matches without case against both the raw page and its HTML-decoded form, e.g. "Sign out" is
    /// found in "Sign&amp;#32;out".
    /// </summary>
    private static bool Contains(string page, string text) =>
        page.Contains(text, StringComparison.OrdinalIgnoreCase) ||
        WebUtility.HtmlDecode(page).Contains(text, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns any non-success answer into a StepFailure that names the step and carries the numeric
    /// status.
    /// </summary>
    private static void RequireSuccess(HttpAnswer answer, string step)
    {
        if (!answer.IsSuccess)
        {
            throw new StepFailure(step, $"The site answered HTTP {(int)answer.Status}.", (int)answer.Status);
        }
    }

    /// <summary>The form with the named password box, else the first form with any password box.</summary>
    private HtmlForm? ChooseForm(List<HtmlForm> forms)
    {
        // The named password box wins even when an earlier form has some other password box.
        return forms.FirstOrDefault(f => f.Inputs.Any(i => string.Equals(i.Name, _passField, StringComparison.OrdinalIgnoreCase))) ??
               forms.FirstOrDefault(f => f.Inputs.Any(i => string.Equals(i.Type, "password", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Carries the step name and the optional HTTP status as an exception until Fail builds a
    /// Result from it.
    /// </summary>
    private sealed class StepFailure : Exception
    {
        public StepFailure(string step, string message, int? status = null) : base(message)
        {
            Step = step;
            Status = status;
        }

        public string Step { get; }

        public int? Status { get; }
    }

    /// <summary>
    /// A null Step means success; Elapsed becomes the seconds text, with one decimal, in the status
    /// and the emails.
    /// </summary>
    private sealed record Result(string? Step, string? Message, int? Status, TimeSpan Elapsed)
    {
        public bool Ok => Step is null;
    }
}
