namespace NotifyMeWhen.Monitoring;

/// <summary>Webhook flavour. Persisted as an int, so the values must never change.</summary>
public enum WebhookKind { Teams = 0, Slack = 1 }
