namespace NotifyMeWhen.Monitoring;

/// <summary>What a stored delivery secret reads back as: the same mask a watch's Password field
/// shows, and a save that sends it back keeps the stored secret.</summary>
public static class DeliverySecretMask
{
    public const string Masked = WatchStates.SecretMask;
}
