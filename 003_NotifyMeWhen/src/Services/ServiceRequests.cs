namespace NotifyMeWhen.Services.Monitoring;

/// <summary>The body of POST /api/notify: what the service reads as its NotifyRequest.</summary>
public sealed record NotificationRequest(string Channel, List<string> Recipients, string Subject, string Body);

/// <summary>The body of POST /api/delivery/settings/test, as the service reads it.</summary>
public sealed record DeliveryTestRequest(string Channel, string To);
