using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests;

/// <summary>Delivery settings and their tests by SMTP and webhook against listeners on this
/// machine, through the service's routes.</summary>
[Collection("Service")]
public class DeliveryTests(ServiceFactory service)
{
    private static readonly DeliverySettings Smtp = new()
    {
        SmtpHost = "127.0.0.1", SmtpSecurity = SmtpSecurityModes.None, SmtpFrom = "reports@example.com",
    };

    private static async Task<(HttpStatusCode Status, string Message)> Post(HttpClient http, string path, object body)
    {
        using var response = await http.PostAsJsonAsync(path, body);
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        return (response.StatusCode, json.ValueKind == JsonValueKind.Object && json.TryGetProperty("message", out var m) ? m.GetString()! : "");
    }

    [Fact]
    public async Task Email_test_reaches_a_local_smtp_listener()
    {
        using var smtp = new LocalSmtp();
        using var http = service.Client();
        Assert.Equal(HttpStatusCode.OK, (await Post(http, "/api/delivery/settings", Smtp with { SmtpPort = smtp.Port })).Status);

        var answer = await Post(http, "/api/delivery/settings/test", new DeliveryTestRequest("Email", "ops@example.com"));

        Assert.Equal((HttpStatusCode.OK, "Test message sent to ops@example.com."), answer);
        var session = await smtp.Message.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("RCPT TO:<ops@example.com>", session);
        Assert.Contains("Subject: NotifyMeWhen test message", session);
    }

    /// <summary>The Slack address is stored by the store itself (the validator takes only
    /// hooks.slack.com); the test route posts to it, and a refusal comes back as the
    /// DeliveryException's message.</summary>
    [Theory]
    [InlineData(200, "ok", HttpStatusCode.OK, "Test posted to Slack.")]
    [InlineData(403, "invalid_token", HttpStatusCode.BadRequest, "The Slack webhook answered HTTP 403: invalid_token")]
    public async Task Slack_test_posts_to_the_saved_webhook(int status, string reply, HttpStatusCode expected, string message)
    {
        using var hook = new LocalHttp(reply, status, "/services/test/");
        DeliverySettingsStore.Default.Save(new DeliverySettings { SlackWebhookUrl = hook.Url });
        using var http = service.Client();

        var answer = await Post(http, "/api/delivery/settings/test", new DeliveryTestRequest("Slack", null));

        Assert.Equal((expected, message), answer);
        Assert.Contains("NotifyMeWhen test", hook.Bodies);
        Assert.Equal(DeliverySecretMask.Masked, (await http.GetFromJsonAsync<DeliverySettings>("/api/delivery/settings"))!.SlackWebhookUrl);
    }

    /// <summary>A saved password reads back as the mask; posting the mask keeps it, unless the
    /// account it belongs to changed.</summary>
    [Fact]
    public async Task Masked_secret_keeps_the_stored_one_for_the_same_account_only()
    {
        using var http = service.Client();
        var saved = Smtp with { SmtpPort = 2525, SmtpUserName = "mailer", SmtpPassword = "s3cret" };
        Assert.Equal(HttpStatusCode.OK, (await Post(http, "/api/delivery/settings", saved)).Status);
        var shown = (await http.GetFromJsonAsync<DeliverySettings>("/api/delivery/settings"))!;
        Assert.Equal(DeliverySecretMask.Masked, shown.SmtpPassword);

        Assert.Equal(HttpStatusCode.OK, (await Post(http, "/api/delivery/settings", shown)).Status);
        Assert.Equal("s3cret", DeliverySettingsStore.Default.LoadForRuntime().SmtpPassword);

        var moved = await Post(http, "/api/delivery/settings", shown with { SmtpHost = "mail.example.org" });
        Assert.Equal((HttpStatusCode.BadRequest, "The SMTP server, port or user name changed, so the saved password can't be reused: type it again."), moved);
        Assert.Equal("s3cret", DeliverySettingsStore.Default.LoadForRuntime().SmtpPassword);
    }

    /// <summary>DeliverySettingsValidator's branches, answered as {message} by the save route.</summary>
    [Theory]
    [InlineData("""{"smtpHost":"mail host"}""", "The SMTP server name isn't valid.")]
    [InlineData("""{"smtpPort":0}""", "The SMTP port must be between 1 and 65535.")]
    [InlineData("""{"smtpSecurity":"TLS 1.3"}""", "Choose how to secure the SMTP connection.")]
    [InlineData("""{"smtpHost":"127.0.0.1","smtpFrom":"not an address"}""", "The From address isn't a valid email address.")]
    [InlineData("""{"smtpHost":"127.0.0.1"}""", "Enter the From address the reports are sent from.")]
    [InlineData("""{"smtpPassword":"pw"}""", "Enter the SMTP user name that goes with the password.")]
    [InlineData("""{"slackWebhookUrl":"http://127.0.0.1/services/x"}""", "The Slack webhook must be an https://hooks.slack.com/... URL (Slack: Apps > Incoming Webhooks).")]
    [InlineData("""{"teamsWebhookUrl":"https://example.com/hook"}""", "That isn't a Teams/Power Automate webhook address (expected a host ending in logic.azure.com, webhook.office.com or powerplatform.com).")]
    [InlineData("""{"graphTenantId":"contoso.onmicrosoft.com"}""", "For SharePoint/OneDrive enter all three: tenant ID, client ID and client secret.")]
    [InlineData("""{"maxAttachmentMb":151}""", "The largest attachment must be between 1 and 150 MB.")]
    [InlineData("""{"keepRunsPerReport":0}""", "Keep between 1 and 1000 runs per report.")]
    [InlineData("""{"anthropicApiKey":"sk ant"}""", "The Anthropic API key isn't valid.")]
    public async Task Bad_settings_answer_the_validator_message(string body, string message)
    {
        using var http = service.Client();
        using var response = await http.PostAsync("/api/delivery/settings", new StringContent(body, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(message, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString());
    }

    [Theory]
    [InlineData(WebhookKind.Slack, " https://own/slack ", "https://default/slack", "https://own/slack")]
    [InlineData(WebhookKind.Slack, "", "https://default/slack", "https://default/slack")]
    [InlineData(WebhookKind.Teams, null, "https://default/slack", "https://default/teams")]
    [InlineData(WebhookKind.Slack, "  ", "", null)]
    public void Webhook_resolves_to_the_watch_own_address_then_the_default(WebhookKind kind, string? own, string slackDefault, string? expected)
    {
        var settings = new DeliverySettings { SlackWebhookUrl = slackDefault, TeamsWebhookUrl = "https://default/teams" };
        Assert.Equal(expected, DeliveryWebhooks.Resolve(kind, own, settings));
    }

    /// <summary>What the app's cron builder makes is what ReportSchedule takes, and a next run
    /// time it gives is stored and read back as the same instant.</summary>
    [Theory]
    [InlineData("0 0/5 * * * ?")]
    [InlineData("0 15 * * * ?")]
    [InlineData("0 30 7 * * ?")]
    [InlineData("0 0 7 ? * MON,WED,FRI")]
    [InlineData("0 0 6 31 * ?")]
    public void Built_cron_text_is_taken_and_its_next_time_round_trips(string cron)
    {
        var now = DateTimeOffset.Now;
        Assert.Null(ReportSchedule.Check(cron, TimeZoneInfo.Local, now));
        var next = ReportSchedule.TryCreate(cron, TimeZoneInfo.Local, out _)!.GetNextValidTimeAfter(now)!.Value;
        Assert.Equal(next, ReportSchedule.ParseStored(ReportSchedule.Format(next)));
    }
}
