  /*
   * Calls Microsoft Graph as an app registration through one owned HttpClient. Each request method
   * checks that the URL starts with Host, gets a bearer token from GetTokenAsync, sends through
   * SendAsync and parses the body into a JsonDocument for the caller to dispose. GetTokenAsync
   * caches the token in instance fields and only asks the sign-in endpoint again close to expiry.
   * SendAsync turns unreachable hosts, timeouts and failure statuses into GraphException messages,
   * adding the caller's permission or not-found help. Upload-session chunks are the exception:
   * they go to the session URL without the token.
   */
  using System;
  using System.Collections.Generic;
  using System.Net;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Text;
  using System.Text.Json;
  using System.Threading;
  using System.Threading.Tasks;
  
  namespace NotifyMeWhen.Watches;
  
  #region Microsoft Graph
  
  // One chatty Graph API surface over HttpClient: an OAuth client-credentials token for the
  // tenant's app registration, plus JSON requests against it.
  public sealed class GraphAppClient: IDisposable
  {
    /// <summary>
    /// The trailing slash means a host that merely begins with graph.microsoft.com fails the
    /// StartsWith checks.
    /// </summary>
    public const string Host                   = "https://graph.microsoft.com/";
    private readonly string           _tenant, _clientId, _secret;
    /// <summary>
    /// Appended to 401 and 403 messages; _notFoundHelp, when set, replaces the whole 404 message.
    /// </summary>
    private readonly string           _permissionHelp;
    private readonly string?          _notFoundHelp;
    private readonly HttpClient       _http;
    private          string?          _token;
    /// <summary>
    /// MinValue makes the first GetTokenAsync call sign in.
    /// </summary>
    private          DateTimeOffset   _tokenExpires = DateTimeOffset.MinValue;
    
    public GraphAppClient(string tenant, string clientId, string secret, string permissionHelp,
                          HttpMessageHandler? handler = null, string? notFoundHelp = null, TimeSpan? timeout = null)
    {
      _tenant         = tenant;
      _clientId       = clientId;
      _secret         = secret;
      _permissionHelp = permissionHelp;
      _notFoundHelp   = notFoundHelp;
      // A supplied handler is not disposed with the HttpClient, so it stays owned by the caller.
      // The 30-second default timeout is reported by SendAsync as "didn't answer in time".
      _http           = handler == null ? new HttpClient() : new HttpClient(handler, false);
      _http.Timeout   = timeout ?? TimeSpan.FromSeconds(30);
    }
    
    /// <summary>
    /// An empty secret reads as none.
    /// </summary>
    public bool HasSecret => _secret.Length > 0;

    #region Requests
    
    public async Task<JsonDocument> GetAsync(string url, CancellationToken ct)
    {
      // The check runs before the token is fetched, so a rejected URL never triggers a sign-in.
      if (!url.StartsWith(Host, StringComparison.OrdinalIgnoreCase))
        throw new GraphException("Refusing to send the access token to a host other than graph.microsoft.com.");
      string token = await GetTokenAsync(ct);
      using var request = new HttpRequestMessage(HttpMethod.Get, url);
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
      using var response = await SendAsync(request, ct, false);
      string     body    = await response.Content.ReadAsStringAsync(ct);
      return     ParseJson(body);
    }
    
    public async Task<JsonDocument> SendJsonAsync(HttpMethod method, string url, string? json, CancellationToken ct)
    {
      if (!url.StartsWith(Host, StringComparison.OrdinalIgnoreCase))
        throw new GraphException("Refusing to send the access token to a host other than graph.microsoft.com.");
      string token = await GetTokenAsync(ct);
      using var request = new HttpRequestMessage(method, url);
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
      if (json != null)
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
      using var response = await SendAsync(request, ct, false);
      string    body     = await response.Content.ReadAsStringAsync(ct);
      // An empty success body, as a DELETE may return, is parsed as "{}" so callers always get a
      // document.
      return    ParseJson(body.Length == 0 ? "{}" : body);
    }
    
    public async Task<JsonDocument> PutContentAsync(string url, byte[] content, string contentType, CancellationToken ct)
    {
      if (!url.StartsWith(Host, StringComparison.OrdinalIgnoreCase))
        throw new GraphException("Refusing to send the access token to a host other than graph.microsoft.com.");
      string token = await GetTokenAsync(ct);
      using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(content) };
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
      // The body is sent as raw bytes, labelled with the caller's content type.
      request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
      using var response = await SendAsync(request, ct, false);
      string     body    = await response.Content.ReadAsStringAsync(ct);
      return     ParseJson(body);
    }
    
    // One chunk of an upload session: a raw PUT straight to the (absolute, trusted but not
    // necessarily graph.microsoft.com) session URL Graph returned, without the access token.
    // Intermediate chunks may answer with an empty body, which yields null.
    public async Task<JsonDocument?> PutUploadChunkAsync(string uploadUrl, byte[] content, int offset, int count,
                                                         long total, CancellationToken ct)
    {
      // Only absolute https addresses are accepted.
      if (!Uri.TryCreate(uploadUrl, UriKind.Absolute, out Uri? target) || target.Scheme != Uri.UriSchemeHttps)
        throw new GraphException("Microsoft Graph returned an upload address that isn't https.");
      using var request = new HttpRequestMessage(HttpMethod.Put, target) { Content = new ByteArrayContent(content, offset, count) };
      // Content-Range uses an inclusive end: offset 0, count 327680, total 1000000 gives "bytes
      // 0-327679/1000000".
      request.Content.Headers.ContentRange = new ContentRangeHeaderValue((long)offset, (long)(offset + count - 1), total);
      using var response = await SendAsync(request, ct, false);
      string   body    = await response.Content.ReadAsStringAsync(ct);
      return   body.Length == 0 ? null : ParseJson(body);
    }
    
    /// <summary>
    /// Turns a non-JSON body into a GraphException instead of a JsonException.
    /// </summary>
    private static JsonDocument ParseJson(string text)
    {
      try
      {
        return JsonDocument.Parse(text);
      }
      catch (JsonException)
      {
        throw new GraphException("Microsoft Graph sent an answer that isn't JSON.");
      }
    }

    #endregion
    
    #region Token

    private async Task<string> GetTokenAsync(CancellationToken ct)
    {
      // A token is reused until _tokenExpires, which is set ahead of the real expiry.
      if (_token != null && DateTimeOffset.UtcNow < _tokenExpires)
        return _token;
      var form = new Dictionary<string, string>
      {
        ["client_id"]     = _clientId,
        ["client_secret"] = _secret,
        ["scope"]         = "https://graph.microsoft.com/.default",
        ["grant_type"]    = "client_credentials",
      };
      using var request  = new HttpRequestMessage(HttpMethod.Post,
                           "https://login.microsoftonline.com/" + Uri.EscapeDataString(_tenant) + "/oauth2/v2.0/token")
                         { Content = new FormUrlEncodedContent(form) };
      using var response = await SendAsync(request, ct, true);
      string body = await response.Content.ReadAsStringAsync(ct);
      using var doc  = ParseJson(body);
      _token        = doc.RootElement.TryGetProperty("access_token", out JsonElement t) ? t.GetString() : null;
      // When expires_in is absent or not an integer, 3000 seconds is assumed.
      int expiresIn = doc.RootElement.TryGetProperty("expires_in", out JsonElement e) && e.TryGetInt32(out int s) ? s : 3000;
      // Two minutes come off the stated lifetime, with a floor of 60 seconds: expires_in 3599
      // gives reuse for 3479 seconds, and anything below 180 gives 60.
      _tokenExpires = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, expiresIn - 120));
      // If no token came back, _token stays null, so the next call signs in again instead of using
      // the cache.
      return _token ?? throw new GraphException("Microsoft sign-in returned no access token.");
    }

    #endregion
    
    #region Errors
    
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct, bool isTokenRequest)
    {
      HttpResponseMessage response;
      try
      {
        response = await _http.SendAsync(request, ct);
      }
      catch (HttpRequestException ex)
      {
        throw new GraphException("Can't reach Microsoft 365: " + (ex.InnerException?.Message ?? ex.Message));
      }
      catch (TaskCanceledException) when (!ct.IsCancellationRequested)
      {
        throw new GraphException("Microsoft 365 didn't answer in time.");
      }
      if (response.IsSuccessStatusCode)
        return response;
      HttpStatusCode status     = response.StatusCode;
      string         detail     = await ReadErrorAsync(response, ct);
      // Retry-After may be a delay or a date; a date already past gives a negative value, which
      // falls through to the plain throttling message.
      double         retryAfter = response.Headers.RetryAfter is { } ra
                                ? ra.Delta?.TotalSeconds ?? (ra.Date is { } d ? (d - DateTimeOffset.UtcNow).TotalSeconds : 0)
                                : 0;
      // The failed response is disposed here because it is never returned; success responses are
      // disposed by the callers' using.
      response.Dispose();
      // Any failure of the token request gets the sign-in message, whatever its status code.
      string message = isTokenRequest
                     ? $"Microsoft sign-in failed ({(int)status}): {detail}. Check the tenant ID, client ID and client secret (secrets expire)."
                     : status switch
                     {
                       HttpStatusCode.Unauthorized   => $"Access denied ({(int)status}). {_permissionHelp}",
                       HttpStatusCode.Forbidden      => $"Access denied ({(int)status}). {_permissionHelp}",
                       HttpStatusCode.NotFound when _notFoundHelp != null => _notFoundHelp,
                       HttpStatusCode.TooManyRequests when retryAfter > 0 =>
                         $"Microsoft 365 is throttling requests and asked to wait {(int)Math.Min(86400, Math.Ceiling(retryAfter))} seconds; try a longer check interval.",
                       HttpStatusCode.TooManyRequests
                                                     => "Microsoft 365 is throttling requests; try a longer check interval.",
                       _                             => $"Microsoft Graph error {(int)status}: {detail}",
                     };
      throw new GraphException(message);
    }
    
    /// <summary>
    /// Prefers the sign-in endpoint's error_description, then Graph's error.message, each clipped
    /// to 200 characters. A body that isn't JSON, or has neither field, falls back to the reason
    /// phrase.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
      try
      {
        string        text = await response.Content.ReadAsStringAsync(ct);
        using var     doc  = JsonDocument.Parse(text);
        JsonElement   root = doc.RootElement;
        if (root.TryGetProperty("error_description", out JsonElement d) && d.ValueKind == JsonValueKind.String)
          return WatchText.Clip(d.GetString(), 200);
        if (root.TryGetProperty("error", out JsonElement e) && e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty("message", out JsonElement m))
          return WatchText.Clip(m.GetString(), 200);
      }
      catch (JsonException) {}
      return response.ReasonPhrase ?? "no details";
    }

    #endregion
    
    /// <summary>
    /// Disposes the owned HttpClient; a handler passed to the constructor is left open.
    /// </summary>
    public void Dispose() => _http.Dispose();
  }

  #endregion
