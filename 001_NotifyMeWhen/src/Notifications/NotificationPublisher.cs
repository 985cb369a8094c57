using Wolverine;
using NotifyMeWhen.Messages;

namespace NotifyMeWhen.Notifications;

public static class NotificationPublisher
{
    /// <summary>
    /// Returns the generated correlation id so the caller can follow the notification through the
    /// queue.
    /// </summary>
    public static async Task<string> PublishAsync(IMessageBus bus, string channel, List<string> recipients, string subject, string body)
    {
        var message = new SendNotificationMessage(
            NotifyMeWhenProduct.Guid,
            NotifyMeWhenProduct.InstallationId,
            channel,
            recipients,
            subject,
            body,
            DateTime.UtcNow,
            Guid.NewGuid().ToString());

        await PublishAsync(bus, message);
        return message.CorrelationId;
    }

    /// <summary>
    /// Records the message as Pending in the local queue database and then publishes it.
    /// The caller doesn't have to know whether RabbitMQ is reachable — <see cref="NotificationRelay"/>
    /// decides, and anything it can't deliver stays in the queue for
    /// <see cref="Monitoring.PendingNotificationRetryService"/> to try again.
    /// </summary>
    public static async Task PublishAsync(IMessageBus bus, SendNotificationMessage message)
    {
        // The row is written before the publish, so a crash or failed publish can never lose a
        // notification that wasn't written down. If this insert throws, nothing is published.
        await PendingNotificationStore.InsertPendingAsync(message);

        // Without a broker there is nothing to publish to. The notification is already on disk,
        // so the retry service can deliver it later.
        if (!NotificationRelay.Available) return;

        try
        {
            await bus.PublishAsync(message);
            // If MarkSentAsync fails after a successful publish, the catch counts it as a failed
            // attempt and the retry can deliver the notification a second time.
            await PendingNotificationStore.MarkSentAsync(message.CorrelationId);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to publish notification {CorrelationId} — left Pending for retry", message.CorrelationId);
            await PendingNotificationStore.RecordAttemptAsync(message.CorrelationId);
        }
    }
}
