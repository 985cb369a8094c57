namespace NotifyMeWhen.Messages;

/// <summary>
/// The notification NotifyMeWhen hands to its relay (through Wolverine and RabbitMQ): which product
/// and installation sent it, the channel ("Email", ...), who gets it, what it says, when it was
/// made and the id that follows it through the outbox and the queue.
/// </summary>
public sealed record SendNotificationMessage(
    string ProductGuid,
    string InstallationId,
    string Channel,
    List<string> Recipients,
    string Subject,
    string Body,
    DateTime CreatedUtc,
    string CorrelationId);
