/*
 * Defines four SMTP connection security modes as string constants and gathers them into one array.
 */
namespace NotifyMeWhen.Monitoring;

public static class SmtpSecurityModes
{
    public const string Auto = "Auto";
    public const string StartTls = "STARTTLS";
    public const string SslOnConnect = "SSL/TLS";
    public const string None = "None (no encryption)";

    /// <summary>
    /// Array order differs from declaration order: StartTls comes first and Auto third.
    /// </summary>
    public static readonly string[] All = new[] { StartTls, SslOnConnect, Auto, None };
}
