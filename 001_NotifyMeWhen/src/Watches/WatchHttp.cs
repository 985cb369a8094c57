using System.Net;
using System.Text;
using System.Text.Json;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Reads a watch's HTTP answer in full, up to a size limit, or says clearly what went wrong.
///
/// Failures become a WatchCheckException with a readable message; for a request that fails the
/// inner exception's message is used, since it usually says more than the outer one.
/// </summary>
public static class WatchHttp
{
    /// <summary> The most a watch reads of one answer unless it asks for another limit. </summary>
    public const int DefaultMaxBytes = 2_000_000;

    /// <summary>
    /// The answer's HTTP status, body and content type, the body buffered in full. The response is
    /// disposed before this returns.
    /// </summary>
    public static async Task<(HttpStatusCode status, string body, string contentType)> SendAsync(
        HttpClient http, HttpRequestMessage request, string what, CancellationToken ct, int maxBytes = DefaultMaxBytes)
    {
        HttpResponseMessage response;

        try
        {
            // Headers first, so the body can be read under the limit below.
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException ex)
        {
            // The inner message usually names the actual cause, such as DNS or refused
            // connections. It is clipped to 160 characters.
            throw new WatchCheckException($"Can't reach {what}: {WatchText.Clip(ex.InnerException?.Message ?? ex.Message, 160)}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException without the caller's cancellation is HttpClient's own
            // timeout. Caller cancellation passes through unchanged.
            throw new WatchCheckException($"{what} didn't answer in time.");
        }

        using (response)
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            // The limit has to stop the read before an oversized answer is buffered in full.
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;

            while ((read = await stream.ReadAsync(chunk, ct)) > 0)
            {
                buffer.Write(chunk, 0, read);

                // The check runs after each 16 KB write, so the buffer can exceed maxBytes by less
                // than one chunk before the read stops. With 2,000,000 bytes the message says "2
                // MB".
                if (buffer.Length > maxBytes)
                {
                    throw new WatchCheckException($"{what} sent more than {maxBytes / 1_000_000.0:0.#} MB, which is more than a watch reads.");
                }
            }

            // GetBuffer + Length avoids ToArray()'s copy.
            return (response.StatusCode, Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length), response.Content.Headers.ContentType?.MediaType ?? string.Empty);
        }
    }

    /// <summary>
    /// Parses an answer as JSON; anything that isn't JSON - HTML from a misdirected URL, a
    /// plain-text error page, an empty body - becomes a WatchCheckException. Caller disposes the
    /// document.
    /// </summary>
    public static JsonDocument ParseJson(string body, string what)
    {
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            throw new WatchCheckException(what + " sent an answer that isn't JSON.");
        }
    }

    /// <summary>
    /// Reads one named property off an object element, as the type it is expected to be. A missing
    /// property, a null, or a value of the wrong kind reads as its zero (empty string, 0).
    /// </summary>
    public static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Only integral values that fit in an Int64 are read; 1.5 or a number that is too large reads
    /// as 0, the same as a missing one.
    /// </summary>
    public static long Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n : 0;
}
