using System.Net.Mail;
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The sign-in fields every Microsoft 365 mailbox watch shares (an Entra app registration with a
/// client secret, and the mailbox it reads), and their checks.
/// </summary>
public static partial class MailCredentials
{
    /// <summary>A GUID or a domain name (contoso.onmicrosoft.com).</summary>
    [GeneratedRegex(@"^[A-Za-z0-9.\-]{1,255}\z", RegexOptions.None, 250)]
    private static partial Regex TenantPattern();

    /// <summary>A new list each call, so a watch type can add its own fields after these.</summary>
    public static List<WatchField> Fields() =>
    [
        new("TenantId", "Tenant ID", "Text", "", Hint: "Directory (tenant) ID of the app registration, or your tenant's domain name.", Required: true),
        new("ClientId", "Application (client) ID", "Text", "", Required: true),
        new("ClientSecret", "Client secret", "Password", "", Hint: "Stored encrypted on this PC and never shown again.", Required: true),
        new("Mailbox", "Mailbox", "Text", "", Hint: "The mailbox's address, e.g. alerts@contoso.com.", Required: true),
    ];

    /// <summary>Null when tenant, client ID and mailbox can be used, else the message shown.</summary>
    public static string? Validate(WatchSettings settings)
    {
        if (!SafeMatch(TenantPattern(), settings.Str("TenantId"))) return "Tenant ID can only contain letters, digits, '.' and '-'.";
        if (!Guid.TryParse(settings.Str("ClientId"), out _)) return "Application (client) ID must be a GUID.";
        if (!IsPlainAddress(settings.Str("Mailbox"))) return "Enter the mailbox as one email address, e.g. alerts@contoso.com.";
        return null;
    }

    /// <summary>A match that runs past the pattern's timeout counts as no match.</summary>
    public static bool SafeMatch(Regex pattern, string text)
    {
        try { return pattern.IsMatch(text); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    /// <summary>One bare address (no display name, no list): what it reads is what it is.</summary>
    public static bool IsPlainAddress(string text) =>
        MailAddress.TryCreate(text, out var address) && address.DisplayName.Length == 0
        && string.Equals(address.Address, text, StringComparison.Ordinal);
}
