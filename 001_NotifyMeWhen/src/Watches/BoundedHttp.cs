using System.Net;

namespace NotifyMeWhen.Watches;

/// <summary>One HTTP answer read in full: its status, body and how long the server asked us to wait.</summary>
public sealed record HttpAnswer(HttpStatusCode Status, string Body, int? RetryAfterSeconds = null, Uri? Location = null)
{
    public bool IsSuccess => (int)Status is >= 200 and <= 299;

    public bool IsRedirect => (int)Status is >= 300 and <= 399;
}

/// <summary>
/// HTTP for the cloud watches with both ends bounded: each call has its own time limit and reads
/// no more than its size limit, so one slow or huge answer can't hold a check.
/// </summary>
public static class BoundedHttp
{
    /// <summary>A client whose time limit is set per call by <see cref="SendAsync"/>.</summary>
    public static HttpClient CreateClient(HttpMessageHandler? handler = null) =>
        new(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }, disposeHandler: handler is null)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

    /// <summary>
    /// Sends the request and reads the answer under maxBytes within limit; a failure to connect,
    /// the limit running out and an oversized answer become a WatchCheckException naming what.
    /// </summary>
    public static async Task<HttpAnswer> SendAsync(
        HttpClient http, HttpRequestMessage request, string what, CancellationToken ct, int maxBytes, TimeSpan limit)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(limit);
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (response.Content.Headers.ContentLength > maxBytes)
                throw new WatchCheckException($"{what} sent more than {maxBytes / 1_000_000.0:0.#} MB, which is more than a watch reads.");
            try { await response.Content.LoadIntoBufferAsync(maxBytes, cts.Token); }
            catch (HttpRequestException) when (!cts.IsCancellationRequested)
            {
                throw new WatchCheckException($"{what} sent more than {maxBytes / 1_000_000.0:0.#} MB, which is more than a watch reads.");
            }
            var body = await response.Content.ReadAsStringAsync(cts.Token);
            var retry = response.Headers.RetryAfter;
            int? wait = retry?.Delta is { } d ? (int)d.TotalSeconds
                : retry?.Date is { } at ? Math.Max(0, (int)(at - DateTimeOffset.UtcNow).TotalSeconds) : null;
            return new HttpAnswer(response.StatusCode, body, wait, response.Headers.Location);
        }
        catch (HttpRequestException ex)
        {
            throw new WatchCheckException($"Can't reach {what}: {WatchText.Clip(ex.InnerException?.Message ?? ex.Message, 160)}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new WatchCheckException($"{what} didn't answer within {WatchText.Duration(limit)}.");
        }
    }
}
