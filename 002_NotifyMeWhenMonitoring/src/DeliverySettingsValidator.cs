namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Validates <see cref="DeliverySettings"/> for the settings PUT — pure functions, no I/O.
/// The limits (MaxAttachmentMb, MaxRows) have hard ceilings so an operator can't switch the
/// caps off.
/// </summary>
public static class DeliverySettingsValidator
{
    /// <summary>Hard ceiling on the mail-attachment cap (MB).</summary>
    public const int MaxAttachmentMbLimit = 150;
    /// <summary>Hard ceiling on the output row cap.</summary>
    public const int MaxRowsLimit = 1_000_000;

    /// <returns>An error message, or null when the settings are acceptable.</returns>
    public static string? Validate(DeliverySettings s)
    {
        // Empty is allowed and disables mail. Only control characters, spaces or more than 255
        // characters are refused.
        if (Bad(s.SmtpHost) || s.SmtpHost.Length > 255 || s.SmtpHost.Contains(' ')) return "The SMTP server name isn't valid.";
        if (s.SmtpPort is < 1 or > 65535) return "The SMTP port must be between 1 and 65535.";
        if (!SmtpSecurityModes.All.Contains(s.SmtpSecurity, StringComparer.Ordinal))
            return "Choose how to secure the SMTP connection.";
        if (Bad(s.SmtpUserName) || s.SmtpUserName.Length > 256) return "The SMTP user name isn't valid.";
        if (s.SmtpPassword.Length > 1024) return "The SMTP password is too long.";
        // The format check runs before the required check, so a malformed From address reports as
        // invalid, not missing.
        if (s.SmtpFrom.Length > 0 && !PingMonitorValidator.IsValidEmail(s.SmtpFrom))
            return "The From address isn't a valid email address.";
        if (s.SmtpHost.Length > 0 && s.SmtpFrom.Length == 0)
            return "Enter the From address the reports are sent from.";
        // The mask value stands for a password already stored, so only a newly typed password
        // demands a user name.
        if (s.SmtpPassword.Length > 0 && s.SmtpPassword != DeliverySecretMask.Masked && s.SmtpUserName.Length == 0)
            return "Enter the SMTP user name that goes with the password.";
        // Webhooks: WebhookRules is the one place the Teams/Slack URL shape is decided.
        if (s.TeamsWebhookUrl.Length > 0 && s.TeamsWebhookUrl != DeliverySecretMask.Masked
            && WebhookRules.Check(WebhookKind.Teams, s.TeamsWebhookUrl) is { } teamsUrlError)
            return teamsUrlError;
        // A masked URL means the stored value is kept, so it is not re-checked. An empty URL means
        // Slack is off.
        if (s.SlackWebhookUrl.Length > 0 && s.SlackWebhookUrl != DeliverySecretMask.Masked
            && WebhookRules.Check(WebhookKind.Slack, s.SlackWebhookUrl) is { } slackUrlError)
            return slackUrlError;
        if (Bad(s.GraphTenantId) || s.GraphTenantId.Length > 200
            || Bad(s.GraphClientId) || s.GraphClientId.Length > 100) return "The tenant ID or client ID isn't valid.";
        if (s.GraphClientSecret.Length > 1024) return "The client secret is too long.";
        // Graph credentials are all-or-none: any one filled in requires the other two. A masked
        // secret counts as filled.
        if ((s.GraphTenantId.Length > 0 || s.GraphClientId.Length > 0 || s.GraphClientSecret.Length > 0)
            && (s.GraphTenantId.Length == 0 || s.GraphClientId.Length == 0 || s.GraphClientSecret.Length == 0))
            return "For SharePoint/OneDrive enter all three: tenant ID, client ID and client secret.";
        // With the 150 ceiling, the cap can't be raised past 150 MB or set to 0 to disable it.
        if (s.MaxAttachmentMb is < 1 or > MaxAttachmentMbLimit)
            return $"The largest attachment must be between 1 and {MaxAttachmentMbLimit} MB.";
        if (s.MaxRows is < 1 or > MaxRowsLimit) return $"The row limit must be between 1 and {MaxRowsLimit:N0}.";
        // 1–1000 runs. At the default of 50, the 51st run pushes out the oldest.
        if (s.KeepRunsPerReport is < 1 or > 1000) return "Keep between 1 and 1000 runs per report.";
        // Any whitespace is refused, including inner spaces, so a pasted key with a line break
        // fails. Empty passes.
        if (s.AnthropicApiKey.Length > 300 || s.AnthropicApiKey.Any(ch => char.IsControl(ch) || char.IsWhiteSpace(ch)))
            return "The Anthropic API key isn't valid.";
        if (AiSummaryDefaults.CheckModel(s.AiModel) is { } aiModelError) return aiModelError;
        return null;
    }

    // Rejects control characters (CR/LF would break the one-line config row this becomes).
    private static bool Bad(string? value) => value is not null && value.Any(char.IsControl);
}

/// <summary>
/// The one source of truth for what counts as a valid Teams/Slack webhook URL — everything
/// goes through <see cref="Check"/>: Teams accepts the incoming-webhook host
/// (*.webhook.office.com) and the Power Automate / Logic Apps workflow hosts
/// (*.logic.azure.com, *.powerplatform.com, *.powerautomate.com);
/// Slack is its own service with its own incoming webhook (hooks.slack.com).
/// </summary>
public static class WebhookRules
{
    /// <summary>
    /// Matched against the end of the lowercased host.
    /// </summary>
    private static readonly string[] TeamsHostSuffixes =
    [
        ".logic.azure.com",          // the classic Power Automate / Logic Apps workflow URL (*.logic.azure.com)
        ".webhook.office.com",       // the Teams incoming webhook
        ".powerplatform.com",        // the environment-based Power Automate URL family
        ".powerautomate.com",
    ];

    /// <summary>
    /// Checks a webhook URL for the chosen channel; null when it's usable, else a one-line
    /// reason.
    /// </summary>
    public static string? Check(WebhookKind kind, string? url)
    {
        var serviceName = kind == WebhookKind.Slack ? "Slack" : "Teams";
        // Null, empty and whitespace-only URLs all get the "enter the URL" message here rather
        // than a shape error.
        if (string.IsNullOrWhiteSpace(url))
            return $"Enter the {serviceName} webhook URL.";
        // The length cap applies to the raw string, but parsing uses the trimmed one, so
        // surrounding spaces still count toward the 2000 characters. Any user:password@ part is
        // refused.
        if (url.Length > 2000
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(parsed.UserInfo))
            return kind == WebhookKind.Slack
                ? "The Slack webhook must be an https://hooks.slack.com/... URL (Slack: Apps > Incoming Webhooks)."
                : "The Teams webhook must be an https:// URL (in Teams: Workflows > 'Post to a channel when a webhook request is received').";
        // IdnHost gives the punycode form, and lowercasing it lets the ordinal suffix and equality
        // checks ignore case.
        var host = parsed.IdnHost.ToLowerInvariant();
        if (kind == WebhookKind.Slack)
        {
            // Slack puts its webhook tokens in the path — only the slack.com host carries them.
            if (host != "hooks.slack.com"
                || (!parsed.AbsolutePath.StartsWith("/services/", StringComparison.Ordinal)
                    && !parsed.AbsolutePath.StartsWith("/workflows/", StringComparison.Ordinal)))
                return "That isn't a Slack incoming webhook (expected https://hooks.slack.com/services/...).";
            // Only the /services/ and /workflows/ paths on hooks.slack.com pass.
            return null;
        }
        // Each suffix starts with a dot, so the host must be a subdomain. A bare "logic.azure.com"
        // or "xwebhook.office.com" does not match.
        if (!TeamsHostSuffixes.Any(h => host.EndsWith(h, StringComparison.Ordinal)))
            return "That isn't a Teams/Power Automate webhook address (expected a host ending in logic.azure.com, webhook.office.com or powerplatform.com).";
        return null;
    }
}
