using NotifyMeWhen.Monitoring;
namespace NotifyMeWhen.Watches;
public static class ChangeSummaries
{
    /// <summary>
    /// The sentence saved with a change and shown under its notification. Asks the model
    /// when the watch has AI summaries on and a key is saved; otherwise, or when the call
    /// fails, takes too long, or is refused, falls back to the local sentence. <see cref="Result.Note"/>
    /// says why the model's answer isn't in <see cref="Result.Summary"/>.
    /// </summary>
    public static async Task<Result> ResolveAsync(
        bool useAi, PageWatchServices services, string watchName, string oldExcerpt, string newExcerpt, string local, CancellationToken ct)
    {
        if (!useAi) return new Result(local, FromAi: false, Note: null);
        DeliverySettings settings;
        // Only storage and IO failures while reading settings are caught here; other exceptions
        // propagate to the caller.
        try { settings = services.LoadSettings(); }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or IOException)
        {
            Serilog.Log.Warning("Page watch {Name}: could not read the delivery settings for the AI summary ({Error}); the local summary was used", watchName, e.GetType().Name);
            return new Result(local, FromAi: false, Note: "AI summary skipped: the delivery settings could not be read.");
        }
        if (string.IsNullOrWhiteSpace(settings.AnthropicApiKey))
            return new Result(local, FromAi: false, Note: "AI summary skipped: no Anthropic API key is saved in File > Delivery Settings.");
        // The linked source lets the timeout cancel the call while still honouring the caller's
        // cancellation.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(services.AiTimeout);
        try
        {
            var summarizer = services.Summarizer(settings.AnthropicApiKey, settings.AiModel);
            // Clean runs again here because an injected summarizer may return raw text.
            var summary = AnthropicChangeSummarizer.Clean(await summarizer.SummarizeAsync(oldExcerpt, newExcerpt, cts.Token));
            return summary is null
                ? new Result(local, FromAi: false, Note: "The AI model declined to summarize this change; the local summary is shown.")
                : new Result(summary, FromAi: true, Note: null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The model didn't answer within AiTimeout. The check isn't held up any longer.
            Serilog.Log.Warning("Page watch {Name}: the AI summary took longer than {Seconds} s; the local summary was used", watchName, (int)services.AiTimeout.TotalSeconds);
            return new Result(local, FromAi: false, Note: "The AI summary didn't answer in time; the local summary is shown.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failing summary call must never block delivering the change itself.
            Serilog.Log.Warning("Page watch {Name}: the AI summary failed ({Error}); the local summary was used", watchName, e.GetType().Name);
            return new Result(local, FromAi: false, Note: "The AI summary failed; the local summary is shown.");
        }
    }
    /// <param name="Summary">The sentence saved with the change and shown under its notification.</param>
    /// <param name="FromAi">True when the model wrote <see cref="Summary"/>; false for the local sentence.</param>
    /// <param name="Note">
    /// Why the model's answer isn't in <see cref="Summary"/>, in plain words for the
    /// watch's history, or null when it is. Never contains the API key.
    /// </param>
    public sealed record Result(string Summary, bool FromAi, string? Note);
}
