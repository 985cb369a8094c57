using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Notifications;
using Serilog;

namespace NotifyMeWhen.Watches;

/// <summary>How a watch sends mail of its own (the mail round trip's test message); null until the engine sets it.</summary>
public static class WatchMail
{
    public static IMailSender? Sender { get; set; }
}

/// <summary>
/// Sends a watch's own message through the SOLMEVIO email relay, the same way alerts go (the
/// notification queue, then RabbitMQ), each watch held to its own hourly limit.
/// </summary>
public sealed class RelayMailSender(IServiceScopeFactory scopes, Func<NotificationThrottle>? throttle) : IMailSender
{
    private readonly Func<NotificationThrottle> _throttle = throttle ?? (() => new NotificationThrottle(6, TimeSpan.FromHours(1)));
    private readonly ConcurrentDictionary<string, NotificationThrottle> _perWatch = new(StringComparer.Ordinal);

    public async Task<MailSendOutcome> SendAsync(string watchId, string recipient, string subject, string html, DateTimeOffset now, CancellationToken ct)
    {
        var limit = _perWatch.GetOrAdd(watchId, _ => _throttle());
        lock (limit)
        {
            if (limit.TryAcquire(now) == ThrottleDecision.Suppressed) return MailSendOutcome.Throttled;
        }
        try
        {
            using var scope = scopes.CreateScope();
            var bus = scope.ServiceProvider.GetRequiredService<Wolverine.IMessageBus>();
            await NotificationPublisher.PublishAsync(bus, "Email", [recipient], subject, html);
            return MailSendOutcome.Queued;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "Could not queue the test message for watch {Id}", watchId);
            return MailSendOutcome.Failed;
        }
    }
}
