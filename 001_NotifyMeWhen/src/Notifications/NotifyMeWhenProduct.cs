/*
 * Holds the product identifier and machine-name installation ID that built notification messages
 * carry.
 */
namespace NotifyMeWhen.Notifications;

public static class NotifyMeWhenProduct
{
    public const string Guid = "00000000-0000-0000-0000-000000000000";

    public static string InstallationId => Environment.MachineName;
}
