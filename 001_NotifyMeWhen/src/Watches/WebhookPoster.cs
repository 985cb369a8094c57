using System.Text;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>A delivery that failed for a reason the operator can read and act on.</summary>
public sealed class DeliveryException(string message) : Exception(message);

/// <summary>Which Teams or Slack address a message goes to.</summary>
public static class DeliveryWebhooks
{
    /// <summary>The watch's own address when it gives one, else the default saved in Delivery Settings; null when neither is set.</summary>
    public static string? Resolve(WebhookKind kind, string? own, DeliverySettings settings)
    {
        var url = string.IsNullOrWhiteSpace(own)
            ? kind == WebhookKind.Slack ? settings.SlackWebhookUrl : settings.TeamsWebhookUrl
            : own;
        return string.IsNullOrWhiteSpace(url) ? null : url.Trim();
    }
}

/// <summary>Posts a Teams or Slack message to its incoming-webhook address.</summary>
public sealed class WebhookPoster : IWebhookPoster
{
    public static WebhookPoster Shared { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public async Task PostAsync(WebhookKind kind, string url, string json, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            response = await Http.PostAsync(url, content, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new DeliveryException($"Can't reach the {kind} webhook: {WatchText.Clip(ex.InnerException?.Message ?? ex.Message, 160)}");
        }
        catch (InvalidOperationException)
        {
            throw new DeliveryException($"The {kind} webhook address isn't a web address.");
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                throw new DeliveryException($"The {kind} webhook answered HTTP {(int)response.StatusCode}: {WatchText.Clip(body, 200)}");
            }
        }
    }
}
