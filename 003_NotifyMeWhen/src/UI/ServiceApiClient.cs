/*
 * Finds the locally running NotifyMeWhen service and wraps its HTTP management API for the UI.
 * Every call first goes through DiscoverServiceUrlAsync, which probes candidate ports and
 * remembers the one that answered in the shared static fields _cachedPort and _lastDiscovery.
 * UpdateServicePortAsync and InvalidateCache clear that memory so the next call probes again. The
 * configuration and port calls return null on any failure. The monitoring calls all funnel through
 * the generic SendAsync, which turns both non-success answers and exceptions into an ApiResult
 * carrying a message, with ExtractError pulling the service's own reason out of a JSON error body.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Services.Monitoring;
using Serilog;

namespace NotifyMeWhen.UI;

public static class ServiceApiClient
{
    /// <summary>
    /// UTC time the cached port was last stored; MinValue means nothing has been discovered yet,
    /// and together with _cachedPort it forms the discovery cache.
    /// </summary>
    private static DateTime _lastDiscovery = DateTime.MinValue;
    private static readonly TimeSpan CacheExpiration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Used for discovery probes and the config and port calls; the 2-second timeout bounds each
    /// probe, so a full miss over all ten possible probes (cache, registry, two candidates, six
    /// legacy ports) takes at most about 20 seconds.
    /// </summary>
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(2) };

    // The monitoring API answers quickly, so a short timeout suits the lists and forms.
    private static readonly HttpClient _callClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    // The watch and delivery tests can legitimately take a little while.
    private static readonly HttpClient _slowClient = new() { Timeout = TimeSpan.FromSeconds(70) };

    /// <summary>
    /// Shared by SendAsync&lt;T&gt; so property names in the service's JSON bind regardless of
    /// letter case.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Null until a probe succeeds, and again after UpdateServicePortAsync or InvalidateCache.
    /// </summary>
    private static int? _cachedPort;

    public static async Task<string> DiscoverServiceUrlAsync()
    {
        // The cached port is reused only within five minutes of being stored and only if it still
        // answers; a hit does not reset _lastDiscovery, so five minutes after a discovery the full
        // search below runs again.
        if (_cachedPort.HasValue && DateTime.UtcNow - _lastDiscovery < CacheExpiration)
        {
            if (await IsServiceAvailableAsync(_cachedPort.Value))
                return LocalService.BaseUrl(_cachedPort.Value);
        }

        // Search order after the cache: the port the registry helper reports, then the two fixed
        // candidate ports, then the six legacy ports; the first port whose /api/config answers
        // with a success status wins and is cached.
        var registryPort = Helpers.GetServicePortFromRegistry();
        if (registryPort.HasValue && await IsServiceAvailableAsync(registryPort.Value))
        {
            _cachedPort = registryPort.Value;
            _lastDiscovery = DateTime.UtcNow;
            return LocalService.BaseUrl(registryPort.Value);
        }

        int[] candidatePorts = [62021, 62022];
        foreach (var port in candidatePorts)
        {
            if (await IsServiceAvailableAsync(port))
            {
                _cachedPort = port;
                _lastDiscovery = DateTime.UtcNow;
                return LocalService.BaseUrl(port);
            }
        }

        int[] legacyPorts = [5000, 5001, 5002, 5003, 5004, 5005];
        foreach (var port in legacyPorts)
        {
            if (await IsServiceAvailableAsync(port))
            {
                _cachedPort = port;
                _lastDiscovery = DateTime.UtcNow;
                return LocalService.BaseUrl(port);
            }
        }

        // Callers depend on this exception type: SendAsync<T> maps InvalidOperationException to
        // its "service isn't running" message, while the config and port methods turn it into
        // null.
        throw new InvalidOperationException(
            "Unable to discover NotifyMeWhen service.\n\n" +
            "Please ensure:\n" +
            "1. The NotifyMeWhen Windows Service is running\n" +
            "2. The service started successfully (check Event Viewer or service logs)\n" +
            "3. No firewall is blocking localhost connections\n" +
            "4. The service has permissions to write to the registry (HKCU\\SOFTWARE\\NotifyMeWhen)");
    }

    private static async Task<bool> IsServiceAvailableAsync(int port)
    {
        try
        {
            // Available means a 2xx answer from /api/config; a refused connection, a timeout after
            // 2 seconds or a non-2xx status all count as unavailable.
            var url = LocalService.BaseUrl(port) + "/api/config";
            using var response = await _httpClient.GetAsync(url);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<ServiceConfig?> GetCurrentConfigurationAsync()
    {
        try
        {
            // Any failure, including discovery throwing because no port answers, ends in null, so
            // callers see only null whatever went wrong.
            var serviceUrl = await DiscoverServiceUrlAsync();
            // Discovery has just probed this same endpoint; this request reads its body.
            using var response = await _httpClient.GetAsync($"{serviceUrl}/api/config");
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<ServiceConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static async Task<PortUpdateResponse?> UpdateServicePortAsync(int newPort)
    {
        try
        {
            var serviceUrl = await DiscoverServiceUrlAsync();

            // The body is {"NewPort": n}, with the property name as written since no naming policy
            // is set.
            var content = new StringContent(
                JsonSerializer.Serialize(new { NewPort = newPort }),
                Encoding.UTF8,
                "application/json");

            using var response = await _httpClient.PostAsync($"{serviceUrl}/api/config/port", content);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<PortUpdateResponse>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // The service is moving to a new port, so the cached one is dropped and the next call
            // rediscovers; this runs only after a success status and a body that deserialized
            // without throwing.
            _cachedPort = null;
            _lastDiscovery = DateTime.MinValue;

            return result;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Makes the next DiscoverServiceUrlAsync skip the cache and search from the registry port
    /// onward.
    /// </summary>
    public static void InvalidateCache()
    {
        _cachedPort = null;
        _lastDiscovery = DateTime.MinValue;
    }

    // ---------------------------------------------------------------------
    // Monitoring management API - monitors, watches, delivery, reports.
    //   Every call answers an ApiResult rather than throwing, so a screen can show the
    //   service's own reason (a bad cron expression, say) instead of crashing.
    // ---------------------------------------------------------------------

    /// <summary>Sends a mail through the service's configured outgoing server - the caller picks the addresses.</summary>
    public static async Task<ApiResult> SendNotificationAsync(List<string> recipients, string subject, string body)
    {
        // Subjects longer than 200 characters are cut to exactly 200: for a 250-character subject
        // the first 197 are kept and three dots are added.
        if (subject.Length > 200) subject = subject[..197] + "...";
        // Uses the non-generic SendAsync, so any reply body is ignored and only success or the
        // error message comes back.
        return await SendAsync(HttpMethod.Post, "/api/notify", new NotificationRequest("Email", recipients, subject, body));
    }

    public static async Task<ApiResult<List<PingMonitorView>>> GetPingMonitorsAsync() =>
        await SendAsync<List<PingMonitorView>>(HttpMethod.Get, "/api/monitors/ping");

    public static async Task<ApiResult<PingMonitorConfig>> SavePingMonitorAsync(PingMonitorConfig config) =>
        await SendAsync<PingMonitorConfig>(HttpMethod.Post, "/api/monitors/ping", config);

    /// <summary>
    /// Escaping keeps the id a single path segment: an id of a/b is sent as a%2Fb.
    /// </summary>
    public static async Task<ApiResult> DeletePingMonitorAsync(string id) =>
        await SendAsync(HttpMethod.Delete, $"/api/monitors/ping/{Uri.EscapeDataString(id)}");

    public static async Task<ApiResult<List<WatchTypeInfo>>> GetWatchTypesAsync() =>
        await SendAsync<List<WatchTypeInfo>>(HttpMethod.Get, "/api/watches/types");

    public static async Task<ApiResult<List<WatchView>>> GetWatchesAsync() =>
        await SendAsync<List<WatchView>>(HttpMethod.Get, "/api/watches");

    public static async Task<ApiResult<WatchConfig>> SaveWatchAsync(WatchConfig config) =>
        await SendAsync<WatchConfig>(HttpMethod.Post, "/api/watches", config);

    public static async Task<ApiResult> DeleteWatchAsync(string id) =>
        await SendAsync(HttpMethod.Delete, $"/api/watches/{Uri.EscapeDataString(id)}");

    /// <summary>Loads a watch's live value exactly as a run would - the editor's "test" button.</summary>
    public static async Task<ApiResult<WatchTestResult>> TestWatchAsync(WatchConfig config) =>
        await SendAsync<WatchTestResult>(HttpMethod.Post, "/api/watches/test", config, _slowClient);

    public static async Task<ApiResult<DeliverySettings>> GetDeliverySettingsAsync() =>
        await SendAsync<DeliverySettings>(HttpMethod.Get, "/api/delivery/settings");

    public static async Task<ApiResult<DeliverySettings>> SaveDeliverySettingsAsync(DeliverySettings settings) =>
        await SendAsync<DeliverySettings>(HttpMethod.Post, "/api/delivery/settings", settings);

    /// <summary>Sends one test mail or Teams card through the saved outgoing servers.</summary>
    public static async Task<ApiResult<DeliveryTestAnswer>> TestDeliveryAsync(string channel, string to) =>
        await SendAsync<DeliveryTestAnswer>(HttpMethod.Post, "/api/delivery/settings/test",
            new DeliveryTestRequest(channel, to), _slowClient);

    public static async Task<ApiResult<List<ReportRunView>>> GetReportRunsAsync(string watchId) =>
        await SendAsync<List<ReportRunView>>(HttpMethod.Get, $"/api/reports/{Uri.EscapeDataString(watchId)}/runs");

    public static async Task<ApiResult<List<PageChangeView>>> GetPageHistoryAsync(string watchId) =>
        await SendAsync<List<PageChangeView>>(HttpMethod.Get, $"/api/watches/{Uri.EscapeDataString(watchId)}/history");

    public static async Task<ApiResult<List<StartStopWatchView>>> GetStartStopWatchesAsync() =>
        await SendAsync<List<StartStopWatchView>>(HttpMethod.Get, "/api/monitors/startstop");

    public static async Task<ApiResult<StartStopWatchConfig>> SaveStartStopWatchAsync(StartStopWatchConfig config) =>
        await SendAsync<StartStopWatchConfig>(HttpMethod.Post, "/api/monitors/startstop", config);

    public static async Task<ApiResult> DeleteStartStopWatchAsync(string id) =>
        await SendAsync(HttpMethod.Delete, $"/api/monitors/startstop/{Uri.EscapeDataString(id)}");

    /// <summary>
    /// Runs the generic path with T as object?, which makes SendAsync&lt;T&gt; skip deserializing,
    /// then keeps only Ok and Error; these calls always use the 20-second client.
    /// </summary>
    private static async Task<ApiResult> SendAsync(HttpMethod method, string path, object? payload = null)
    {
        var result = await SendAsync<object?>(method, path, payload);
        return new ApiResult(result.Ok, result.Error);
    }

    /// <summary>
    /// The one place the UI talks to the local service's management API. A non-2xx answer and a service it can't
    /// reach both come back as a <see cref="ApiResult"/> carrying the best message available.
    /// </summary>
    private static async Task<ApiResult<T?>> SendAsync<T>(HttpMethod method, string path, object? payload = null,
        HttpClient? client = null)
    {
        try
        {
            // Discovery runs on every call, so at least one /api/config probe precedes the real
            // request even when a port is cached.
            var serviceUrl = await DiscoverServiceUrlAsync();
            using var request = new HttpRequestMessage(method, serviceUrl + path);
            if (payload != null)
            {
                request.Content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8,
                    "application/json");
            }

            // Without an explicit client the 20-second _callClient is used; the watch and delivery
            // tests pass the 70-second one.
            using var response = await (client ?? _callClient).SendAsync(request);
            // The body is read before the status check so that an error answer's text can be
            // searched for the service's reason.
            var body = await response.Content.ReadAsStringAsync();

            // With no readable reason the status line is used, for example "The service answered
            // 404 Not Found."
            if (!response.IsSuccessStatusCode)
                return new ApiResult<T?>(false, default, ExtractError(body)
                    ?? $"The service answered {(int)response.StatusCode} {response.ReasonPhrase}.");

            // A 204 is a delete that worked - there is nothing to read back.
            T? data = default;
            // Deserialization is skipped when the caller wants no data (T is object) and when the
            // body is empty or whitespace, which leaves data at default(T).
            if (typeof(T) != typeof(object) && !string.IsNullOrWhiteSpace(body))
                data = JsonSerializer.Deserialize<T>(body, _json);

            return new ApiResult<T?>(true, data, null);
        }
        catch (Exception ex)
        {
            // Any exception, such as a timeout or a refused connection, lands here; only
            // InvalidOperationException, which discovery throws when no port answers, gets the
            // not-running wording.
            return new ApiResult<T?>(false, default,
                ex is InvalidOperationException ? "The NotifyMeWhen service isn't running on this PC."
                                                : $"Could not reach the NotifyMeWhen service: {ex.Message}");
        }
    }

    /// <summary>Pulls the service's own message out of a problem-details body, or null when there isn't one.</summary>
    internal static string? ExtractError(string body)
    {
        try
        {
            // A body that is empty or not JSON makes Parse throw a JsonException, caught below, so
            // the caller falls back to the status line.
            using var json = JsonDocument.Parse(body);
            // An array or a bare value carries no named reason.
            if (json.RootElement.ValueKind != JsonValueKind.Object) return null;

            // The first string property in this order wins, so a body with both error and title
            // reports error; the service answers {error} or {message}, and problem details.
            foreach (var name in new[] { "error", "message", "detail", "title" })
                if (json.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString();
        }
        catch (JsonException)
        {
            // Not JSON - the status line stands in for a reason.
        }

        // Also reached when the object has none of the four names with a string value, for example
        // {"error": 42}, where a non-string value is passed over.
        return null;
    }
}

/// <summary>What a call to the service came back with: either what it asked for, or why not.</summary>
public record ApiResult(bool Ok, string? Error);
