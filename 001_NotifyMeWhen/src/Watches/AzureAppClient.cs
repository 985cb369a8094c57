using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Signs into Microsoft (a client credentials token scoped to Azure Resource Manager or to
/// Application Insights), then sends requests to those APIs with the token.
///
/// Only Microsoft's own sign-in host is asked for tokens, and a token is only ever sent back to
/// an address Azure answers on, so a crafted URL can never be used to borrow someone else's
/// Azure access. Responses are read with a size cap and every request has a time limit, so a
/// broken or hostile endpoint cannot stall the Svc.
/// </summary>
public sealed class AzureAppClient : IDisposable
{
    public const string ArmHost = "https://management.azure.com/";
    public const string InsightsHost = "https://api.applicationinsights.io/";
    public const int MaxResponseBytes = 4_000_000;

    private readonly string _tenant;
    private readonly string _clientId;
    private readonly string _secret;
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _limit;
    private readonly Dictionary<string, (string Token, DateTimeOffset Refresh)> _tokens =
        new(StringComparer.Ordinal);

    public AzureAppClient(
        string tenant,
        string clientId,
        string secret,
        HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? clock = null,
        TimeSpan? limit = null)
    {
        _tenant = tenant;
        _clientId = clientId;
        _secret = secret;
        _http = BoundedHttp.CreateClient(handler);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _limit = limit ?? TimeSpan.FromSeconds(45);
    }

    /// <summary>
    /// An empty secret still builds a client, but sign-in will send an empty client_secret.
    /// </summary>
    public bool HasSecret => _secret.Length > 0;

    public async Task<HttpAnswer> SendAsync(string url, string? jsonBody, CancellationToken ct)
    {
        string scope;
        // The check is an ordinal prefix on the whole origin including the trailing slash. That
        // stops a look-alike host that starts with the same letters from ever getting the token.
        if (url.StartsWith(ArmHost, StringComparison.Ordinal))
        {
            scope = ArmHost + ".default";
        }
        else if (url.StartsWith(InsightsHost, StringComparison.Ordinal))
        {
            scope = InsightsHost + ".default";
        }
        else
        {
            throw new WatchCheckException(
                "Refusing to send the access token to a host other than Azure's own API addresses.");
        }

        var token = await GetTokenAsync(scope, ct);

        // A null body means GET. Any body, even an empty string, means a POST with JSON content.
        using var request = new HttpRequestMessage(jsonBody is null ? HttpMethod.Get : HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        return await BoundedHttp.SendAsync(_http, request, "Azure", ct, MaxResponseBytes, _limit);
    }

    private async Task<string> GetTokenAsync(string scope, CancellationToken ct)
    {
        // Tokens are cached per scope, so ARM and Application Insights each keep their own token.
        // A token is reused only while the clock is before its refresh time.
        if (_tokens.TryGetValue(scope, out var held) && _clock() < held.Refresh)
        {
            return held.Token;
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            "https://login.microsoftonline.com/" + Uri.EscapeDataString(_tenant) + "/oauth2/v2.0/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = _clientId,
                ["client_secret"] = _secret,
                ["scope"] = scope,
                ["grant_type"] = "client_credentials",
            }),
        };

        var answer = await BoundedHttp.SendAsync(_http, request, "Microsoft sign-in", ct, 200_000, _limit);
        if (!answer.IsSuccess)
        {
            // The error text from the sign-in response passes through redaction of the client
            // secret before it can appear in an exception message or alert.
            var detail = CloudText.Redact(SignInError(answer.Body), new[] { _secret });
            // A 429 gets its own message, because retrying sooner will not help.
            throw new WatchCheckException((int)answer.Status == 429
                ? "Microsoft sign-in is limiting requests; try a longer check interval."
                : $"Microsoft sign-in failed ({(int)answer.Status}): {detail}. " +
                  "Check the tenant ID, client ID and client secret (secrets expire).");
        }

        using var doc = WatchHttp.ParseJson(answer.Body, "Microsoft sign-in");
        // A JSON root that is not an object is treated the same as a missing access_token.
        var value = doc.RootElement.ValueKind == JsonValueKind.Object
            ? WatchHttp.Str(doc.RootElement, "access_token")
            : string.Empty;
        if (value.Length == 0)
        {
            throw new WatchCheckException("Microsoft sign-in returned no access token.");
        }

        // When expires_in is missing, is not a number, or does not fit in an Int32, assume 3000
        // seconds.
        var ttl = doc.RootElement.TryGetProperty("expires_in", out var life)
                  && life.ValueKind == JsonValueKind.Number
                  && life.TryGetInt32(out var seconds)
            ? seconds
            : 3000;
        // Renew 120 seconds before the stated expiry, but keep the token for at least 60 seconds
        // and at most a day. For example, expires_in 3599 gives a refresh time 3479 seconds from
        // now, and expires_in 100 gives 60 seconds.
        _tokens[scope] = (value, _clock().AddSeconds(Math.Clamp(ttl - 120, 60, 60 * 60 * 24)));
        return value;
    }

    private static string SignInError(string body)
    {
        try
        {
            // A body that is not JSON falls through to the generic "no details" text.
            using var doc = JsonDocument.Parse(body);
            var description = WatchHttp.Str(doc.RootElement, "error_description");
            if (description.Length > 0)
            {
                // Microsoft's description ends with multi-line detail; the headline is the useful
                // part. Copying the full text into an alert only adds noise.
                return WatchText.Clip(description.Split('\n')[0], 200);
            }
        }
        catch (JsonException)
        {
        }

        return "no details";
    }

    public void Dispose() => _http.Dispose();
}
