namespace NotifyMeWhen.Monitoring;

/// <summary>The body of POST /api/delivery/settings/test: the channel (Email, Teams or Slack) and,
/// for Email, the address the test goes to.</summary>
public sealed record DeliveryTestRequest(string Channel, string? To);
