/*
 * Connects the shared license screen to the local service over HTTP. LicenseScreen supplies the
 * texts and one static HttpClient, and CreateAdapter builds a ServiceLicenseAdapter that asks for
 * the service's base URL again on every call. The adapter keeps the last JSON status object as its
 * snapshot, and every property reads from it. UpdateAsync replaces the snapshot with a GET, or
 * clears it and sets an "unreachable" message. The activate, import and trial verbs check their
 * input locally, then POST; on success the reply becomes the new snapshot and LicenseChanged
 * fires, and on failure the status is read again so the screen shows the service's current answer.
 */
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.LicensingUI;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NotifyMeWhen.UI.Licensing;

/// <summary>
/// def!61: the shared license screen (SOLMEVIO.Tools.LicensingUI) set up for NotifyMeWhen. def!75: a VALUES
/// layer (intro, pricing, disclosure) and a VERBS layer - the service's own endpoints (/api/license/*),
/// so every button goes through the service, never a second edit of the license.
/// </summary>
internal static class LicenseScreen
{
    internal const string Intro =
        "NotifyMeWhen needs a license or an active free trial. Without one the service keeps running, " +
        "but it does not check your watches or send alerts.";

    internal const string Disclosure =
        "What NotifyMeWhen sends off this computer: " +
        "(1) to the SOLMEVIO licensing server, when you start a trial, activate a key, or about every 12 " +
        "hours to confirm the license is still valid: the license key, your email address (trial and " +
        "activation), a hashed machine id, the product name and version. " +
        "(2) Program errors go to SOLMEVIO's support log service so we can fix problems, tagged with the " +
        "product, version, computer and account name. " +
        "(3) Alerts go to the recipients you list, through SOLMEVIO's notification relay or the mail server, " +
        "Microsoft 365 account or webhooks you set in Delivery Settings; an AI summary (off unless you " +
        "turn it on for a watch) goes to Anthropic with your own key. " +
        "(4) The SQL patch watch sends the SQL Server version it reads to SOLMEVIO's version service. " +
        "(5) The update check asks SOLMEVIO's update server whether a newer version is out. " +
        "Your watch definitions and their history stay on this computer.";

    /// <summary>The theme overrides NotifyMeWhen layers on the shared defaults.</summary>
    internal static LicenseScreenOptions Options() => new()
    {
        Intro = Intro,
        MachineNote = "A license covers the computer that runs the NotifyMeWhen service. It is bound to the first computer that activates it.",
        OfflineNote = "No internet on this computer? Ask TorvoVio for a license file, then import it here.",
        Disclosure = Disclosure
    };

    /// <summary>
    /// Each call makes a new adapter with its own empty snapshot, so the screen shows the
    /// "Checking..." text until its first UpdateAsync; every adapter shares the one static
    /// HttpClient.
    /// </summary>
    internal static ServiceLicenseAdapter CreateAdapter() =>
        new(Http, ServiceApiClient.DiscoverServiceUrlAsync, Options());

    /// <summary>
    /// A request that outlasts the 60-second timeout throws TaskCanceledException, which
    /// IsUnreachable counts as the service being down.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
}

/// <summary>def!75: the screen over the service's own license endpoints. GET /api/license/status is
/// the service's answer; the verbs are POSTs the service runs and re-reports, so the snapshot after a
/// verb is its new truth.</summary>
internal sealed class ServiceLicenseAdapter : ILicenseScreenAdapter
{
    private readonly HttpClient _http;
    private readonly Func<Task<string>> _baseUrl;
    private JsonObject? _snapshot;               // the last answer the service gave
    /// <summary>
    /// Starts non-null so StatusText has something to show before the first answer; Store sets it
    /// back to null.
    /// </summary>
    private string? _unreachable = "Checking the license with the NotifyMeWhen service...";
    /// <summary>
    /// BaseUrlAsync overwrites this on each call, so if URL discovery itself fails, the message
    /// names the previous URL or this default phrase.
    /// </summary>
    private string _lastBaseUrl = "the NotifyMeWhen service";   // named in "could not reach"

    public ServiceLicenseAdapter(HttpClient http, Func<Task<string>> baseUrl, LicenseScreenOptions screen)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
        // A null options argument is replaced with default options, so Screen is never null.
        Screen = screen ?? new LicenseScreenOptions();
    }

    public event EventHandler? LicenseChanged;
    public LicenseScreenOptions Screen { get; }
    public string ProductDisplayName => "NotifyMeWhen";
    /// <summary>
    /// Does nothing; the data changes only through UpdateAsync or the POST verbs.
    /// </summary>
    public void Refresh() { }
    public bool HasAnswer => _snapshot is not null;

    /// <summary>Something the HTTP call has to expect when the service isn't up - the license screen
    /// says so instead of throwing.</summary>
    private static bool IsUnreachable(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or UriFormatException
            or InvalidOperationException or ArgumentException;

    public async Task UpdateAsync()
    {
        try
        {
            // URL discovery runs inside the try, so its failures are caught only when their type
            // passes IsUnreachable; any other exception reaches the caller.
            string json = await _http.GetStringAsync(await BaseUrlAsync() + "/api/license/status");
            Store(ParseSnapshot(json));
        }
        catch (Exception ex) when (IsUnreachable(ex) || ex is JsonException)
        {
            // With no snapshot, HasAnswer, IsValid, CanStartTrial and HasPurchasedLicense read
            // false, and Details reads null.
            _snapshot = null;                // answered with garbage = no answer, same as none
            _unreachable = $"Could not reach the NotifyMeWhen service at {_lastBaseUrl} - is it running?";
        }
    }

    /// <summary>
    /// The unreachable message wins; after Store it is null, so the service's "statusText" shows,
    /// or "unknown" when that field is missing or not a string.
    /// </summary>
    public string StatusText => _unreachable ?? Str("statusText") ?? "unknown";
    /// <summary>
    /// Parses the "screen" string as an enum member name; a missing or unknown name gives the
    /// enum's default value.
    /// </summary>
    public LicenseScreenState State => Enum.TryParse(Str("screen"), out LicenseScreenState state) ? state : default;
    /// <summary>
    /// True only when "allowed" is present and true; a missing field or no snapshot gives false.
    /// </summary>
    public bool IsValid => _snapshot?["allowed"]?.GetValue<bool>() == true;
    public string? ExpiryWarning => Str("expiryWarning");
    /// <summary>
    /// An empty or missing "computerName" falls back to this machine's own name.
    /// </summary>
    public string ComputerName => Str("computerName") is { Length: > 0 } c ? c : Environment.MachineName;

    public AppLicenseDetails? Details
    {
        get
        {
            // Null unless the snapshot has a JSON object under "details".
            if (_snapshot?["details"] is not JsonObject d) return null;
            // Missing strings fall back to the product name, the computer name or "", and a date
            // that doesn't parse under the invariant culture becomes null.
            return new AppLicenseDetails(
                Str(d, "application") ?? "NotifyMeWhen", Str(d, "licensedTo"), Str(d, "customer"),
                Str(d, "type"), Date(d, "issued"), Date(d, "expires"),
                Str(d, "computer") ?? ComputerName, Str(d, "appVersion") ?? "", StatusText);
        }
    }

    public bool TrialOffered => true;
    public bool CanStartTrial => _snapshot?["canStartTrial"]?.GetValue<bool>() == true;
    public int TrialDays => 7;           // the service's trial length
    public bool FreeTier => false;       // no Free edition: no license, no monitoring
    public bool HasPurchasedLicense => _snapshot?["hasPurchasedLicense"]?.GetValue<bool>() == true;
    public string PurchaseUrl => "https://www.torvovio.com/notifymewhen";
    public string PrivacyUrl => "https://www.torvovio.com/privacy";
    public string SupportUrl => "https://support.torvovio.com";
    public bool IsValidEmail(string email) => AppLicenseCore.IsValidEmail(email);

    public Task<(bool success, string error)> ActivateAsync(string licenseKey, string email, Action<string>? progress)
    {
        licenseKey = (licenseKey ?? "").Trim();
        email = (email ?? "").Trim();
        // Rejected locally, with no request, when either value is empty after trimming.
        if (licenseKey.Length == 0 || email.Length == 0)
            return Task.FromResult((false, "Enter both the license key and the email address you purchased with."));
        return PostAsync("/api/license/activate", new { licenseKey, email });
    }

    public async Task<(bool success, string error)> ImportAsync(string path)
    {
        string text;
        // The file is read here and its text is posted, so the service needs no access to the
        // chosen path.
        try { text = await File.ReadAllTextAsync(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (false, "Could not read the file: " + ex.Message);
        }
        // An empty or whitespace-only file is refused before any request is sent.
        if (string.IsNullOrWhiteSpace(text))
            return (false, "The license file is empty.");
        return await PostAsync("/api/license/import", new { content = text });
    }

    public Task<(bool success, string error)> StartTrialAsync(string email, Action<string>? progress)
    {
        // The email is checked as given, and trimmed only in the request body.
        if (!IsValidEmail(email))
            return Task.FromResult((false, "Enter a valid email address to start your free trial."));
        return PostAsync("/api/license/trial", new { email = email.Trim() });
    }

    // --- the wire -------------------------------------------------------------------------

    private async Task<string> BaseUrlAsync()
    {
        // Trimming the trailing slash keeps a base ending in "/" from producing
        // "//api/license/status".
        string baseUrl = (await _baseUrl()).TrimEnd('/');
        _lastBaseUrl = baseUrl;
        return baseUrl;
    }

    private string? Str(string name) => Str(_snapshot, name);
    /// <summary>
    /// Returns only JSON string values; numbers, booleans, nulls and missing fields give null.
    /// </summary>
    private static string? Str(JsonObject? o, string name) => o?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static DateTimeOffset? Date(JsonObject o, string name) =>
        Str(o, name) is { } s && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out DateTimeOffset d) ? d : null;

    /// <summary>
    /// Input "null" parses to a null node and an array is not a JsonObject; both become
    /// JsonException, which the callers treat as no answer.
    /// </summary>
    private static JsonObject ParseSnapshot(string json) =>
        JsonNode.Parse(json) as JsonObject ?? throw new JsonException("Empty license status.");

    private void Store(JsonObject snapshot)
    {
        _snapshot = snapshot;
        _unreachable = null;
    }

    private async Task<(bool success, string error)> PostAsync(string path, object body)
    {
        try
        {
            // The anonymous object serializes with its property names as written: licenseKey,
            // email or content.
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await _http.PostAsync(await BaseUrlAsync() + path, content);
            string text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // On a success reply whose body can't be read as an object, the fallback GET
                // fetches the new state instead.
                try { Store(ParseSnapshot(text)); }         // the service's verified answer
                catch (JsonException) { await UpdateAsync(); }   // success but no snapshot: ask directly
                // Fires on every success status, even when the fallback GET failed and left no
                // snapshot.
                LicenseChanged?.Invoke(this, EventArgs.Empty);
                return (true, "");
            }
            string? error = null;
            // Takes the service's "error" string when the body is a JSON object; a body that isn't
            // JSON leaves error null.
            try { error = Str(JsonNode.Parse(text) as JsonObject, "error"); } catch (JsonException) { }
            // Read the status again before returning, so the screen matches the service after a
            // failed verb.
            await UpdateAsync();      // the service's (unchanged or failed) answer, shown as-is
            // With no usable "error" field, the raw reply text is passed through
            // AppLicenseCore.CleanError.
            return (false, string.IsNullOrWhiteSpace(error) ? AppLicenseCore.CleanError(text) : error);
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            // When the POST failed to connect, this GET usually fails too and sets the unreachable
            // message for the status line.
            await UpdateAsync();      // let the status line say the service isn't up
            return (false, "Could not reach the NotifyMeWhen service at " + _lastBaseUrl + ": " + ex.Message);
        }
    }
}
