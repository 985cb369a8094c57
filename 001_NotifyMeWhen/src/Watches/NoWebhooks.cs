using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Webhooks are a server feature; on the portable target a watch's webhook URLs are simply
/// not posted to.</summary>
internal sealed class NoWebhooks : IWebhookPoster
{
    /// <summary>
    /// Completes at once so callers can await it as if posting had happened; the URL and body are
    /// ignored.
    /// </summary>
    public Task PostAsync(WebhookKind kind, string url, string json, CancellationToken ct) => Task.CompletedTask;
}
