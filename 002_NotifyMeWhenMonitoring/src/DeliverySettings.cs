namespace NotifyMeWhen.Monitoring;

/// <summary>
/// The settings the UI stores under <c>delivery.*</c> in config_settings: how scheduled
/// reports get out — mail (SMTP) and the chat channels — and the limits the writer helpers
/// use. Read and written as a set. <see cref="SmtpPassword"/> and
/// <see cref="GraphClientSecret"/> come back masked (empty, or the mask value) from the GET
/// endpoint and secret-protected.
/// </summary>
public sealed record DeliverySettings
{
    /// <summary>The SMTP server, e.g. mail.example.com. Empty = mail delivery disabled.</summary>
    public string SmtpHost { get; init; } = string.Empty;

    /// <summary>587 (STARTTLS) by default; 465 = implicit TLS; 25 = none.</summary>
    public int SmtpPort { get; init; } = 587;

    /// <summary>One of <see cref="SmtpSecurityModes.All"/>.</summary>
    public string SmtpSecurity { get; init; } = SmtpSecurityModes.StartTls;

    /// <summary>SMTP login name — empty for an open internal relay.</summary>
    public string SmtpUserName { get; init; } = string.Empty;

    /// <summary>SMTP login password — secret; empty for an open relay. <see cref="HasSmtp"/> works off the host/from, never this value.</summary>
    public string SmtpPassword { get; init; } = string.Empty;

    /// <summary>Thumbprint of the SMTP server's own certificate, for an internal server with a self-signed one; empty = the system's validation.</summary>
    public string SmtpServerCertThumbprint { get; init; } = string.Empty;

    /// <summary>From address on outgoing report mail, e.g. reports@example.com.</summary>
    public string SmtpFrom { get; init; } = string.Empty;

    /// <summary>Teams incoming-webhook URL (secret) — empty unless Teams is configured.</summary>
    public string TeamsWebhookUrl { get; init; } = string.Empty;

    /// <summary>Slack incoming-webhook URL (secret) — empty unless Slack is configured.</summary>
    public string SlackWebhookUrl { get; init; } = string.Empty;

    /// <summary>Entra ID (Azure AD) tenant for SharePoint/OneDrive delivery — a GUID or a <c>contoso.onmicrosoft.com</c> name; empty when SharePoint isn't set up.</summary>
    public string GraphTenantId { get; init; } = string.Empty;

    /// <summary>The app registration's client (application) ID — empty when SharePoint isn't set up.</summary>
    public string GraphClientId { get; init; } = string.Empty;

    /// <summary>The app registration's client secret value (secret) — empty when SharePoint isn't set up.</summary>
    public string GraphClientSecret { get; init; } = string.Empty;

    /// <summary>Decoded-attachment size cap, MB (default 20).</summary>
    public int MaxAttachmentMb { get; init; } = 20;

    /// <summary>Output row cap per report run (default 100000).</summary>
    public int MaxRows { get; init; } = 100_000;

    /// <summary>Run history retained per report (default 50, newest kept).</summary>
    public int KeepRunsPerReport { get; init; } = 50;

    /// <summary>The Anthropic (Claude) API key (secret) — blank unless the AI run-summary feature is on.</summary>
    public string AnthropicApiKey { get; init; } = string.Empty;

    /// <summary>The Claude model id the AI run-summary calls.</summary>
    public string AiModel { get; init; } = string.Empty;

    /// <summary>Whether SMTP delivery is configured (a host and a from address).</summary>
    public bool HasSmtp => SmtpHost.Length > 0 && SmtpFrom.Length > 0;

    /// <summary>Whether SharePoint/OneDrive delivery is configured (tenant + client id + client secret).</summary>
    public bool HasGraph => GraphTenantId.Length > 0 && GraphClientId.Length > 0 && GraphClientSecret.Length > 0;
}
