using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NotifyMeWhen.Jobs;
using NotifyMeWhen.Messages;
using NotifyMeWhen.Notifications;
using TelteFen.RabbitMQ.NotifyMeWhen.Contracts;
using Wolverine;

namespace NotifyMeWhen.Service.Tests;

/// <summary>POST /api/notify, the outbox, the relay probe and the retry job, against the service as
/// Program wires it with the relay on the local broker (.ci/run starts rabbitmq-server).</summary>
[Collection("Service")]
public class NotificationTests(ServiceFactory service)
{
    [Fact]
    public async Task Licensed_notify_is_accepted_kept_in_the_outbox_and_put_on_the_queue()
    {
        Assert.True(NotificationRelay.Available, NotificationRelay.Reason);
        using var licence = Outbox.Licensed();
        using var http = service.Client();

        var response = await http.PostAsJsonAsync("/api/notify",
            new { channel = "email", recipients = new[] { "ops@example.com" }, subject = "Disk low", body = "C: 3% free" });

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        var id = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        Assert.Equal("Sent/0", Outbox.Row(id));
        Assert.True(await Outbox.Eventually(() => Outbox.QueueHolds(id)));
    }

    /// <summary>Unlicensed 402 comes before the checks; licensed, each check answers 400 with its message.</summary>
    [Theory]
    [InlineData(false, "Email", "ops@example.com", "s", "b", 402, "NotifyMeWhen is not licensed - alerts are paused.")]
    [InlineData(true, "Sms", "ops@example.com", "s", "b", 400, "Only the Email channel is available right now.")]
    [InlineData(true, "Email", "", "s", "b", 400, "At least one email recipient is required.")]
    [InlineData(true, "Email", "ops at example", "s", "b", 400, "'ops at example' is not a valid email address.")]
    [InlineData(true, "Email", "ops@example.com", " ", "b", 400, "Subject is required (up to 200 characters).")]
    [InlineData(true, "Email", "ops@example.com", "s", "", 400, "Body is required (up to 8000 characters).")]
    public async Task Notify_refuses_unlicensed_and_bad_requests(bool licensed, string channel, string recipient,
        string subject, string body, int status, string error)
    {
        using var licence = licensed ? Outbox.Licensed() : null;
        using var http = service.Client();

        var response = await http.PostAsJsonAsync("/api/notify", new
        {
            channel, recipients = recipient.Length == 0 ? Array.Empty<string>() : [recipient], subject, body
        });

        Assert.Equal(status, (int)response.StatusCode);
        Assert.StartsWith(error, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }

    /// <summary>Nothing listening: tried again after RetryDelay (3 s), and the reason names the
    /// endpoint; a refused login is not tried again; a reachable broker makes the relay available.</summary>
    [Theory]
    [InlineData(1, "", false, true, "localhost:1: ")]
    [InlineData(5672, "not-the-password", false, false, "localhost:5672 refused the login")]
    [InlineData(5672, "", true, false, null)]
    public async Task Probe_tells_why_the_relay_is_not_used(int port, string password, bool available, bool retried, string? reason)
    {
        var before = NotificationRelay.Available;
        try
        {
            var clock = Stopwatch.StartNew();
            var result = await NotificationRelay.ProbeAsync(
                [new RabbitMqEndpoint("localhost", port, password.Length == 0 ? "" : "guest", password)]);

            Assert.Equal(available, result);
            Assert.Equal(available, NotificationRelay.Available);
            // Task.Delay's timer may end a few milliseconds before the stopwatch reads 3 s.
            Assert.Equal(retried, clock.Elapsed >= TimeSpan.FromSeconds(2.9));
            if (reason is null) Assert.Null(NotificationRelay.Reason);
            else Assert.StartsWith(reason, NotificationRelay.Reason);
        }
        finally
        {
            NotificationRelay.Available = before;
        }
    }

    /// <summary>The retry job re-publishes outbox rows at least 2 minutes old: a good publish marks
    /// the row Sent, a failed one adds an attempt (and at 20 the row is dropped from retries); a fresh
    /// row waits, and without the relay nothing is tried.</summary>
    [Theory]
    [InlineData(5, 3, true, true, "Sent/3")]
    [InlineData(5, 19, true, false, "Pending/20")]
    [InlineData(0, 0, true, false, "Pending/0")]
    [InlineData(5, 3, false, false, "Pending/3")]
    public async Task Retry_job_resends_overdue_notices_and_counts_failures(int ageMinutes, int attempts, bool relay,
        bool busWorks, string expected)
    {
        var message = new SendNotificationMessage(NotifyMeWhenProduct.Guid, NotifyMeWhenProduct.InstallationId, "Email",
            ["ops@example.com"], "retry", "body", DateTime.UtcNow, Guid.NewGuid().ToString());
        await PendingNotificationStore.InsertPendingAsync(message);
        Outbox.Age(message.CorrelationId, TimeSpan.FromMinutes(ageMinutes), attempts);
        using var scope = service.Services.CreateScope();
        var bus = busWorks ? scope.ServiceProvider.GetRequiredService<IMessageBus>() : DispatchProxy.Create<IMessageBus, RefusingBus>();
        var before = NotificationRelay.Available;
        NotificationRelay.Available = relay;
        try
        {
            await new PendingNotificationRetryJob(bus, NullLogger<PendingNotificationRetryJob>.Instance).Execute(null!);
        }
        finally
        {
            NotificationRelay.Available = before;
        }

        Assert.Equal(expected, Outbox.Row(message.CorrelationId));
        var stillRetried = (await PendingNotificationStore.GetOverduePendingAsync(TimeSpan.Zero, 20))
            .Any(p => p.CorrelationId == message.CorrelationId);
        Assert.Equal(expected.StartsWith("Pending") && !expected.EndsWith("/20"), stillRetried);
    }

    /// <summary>A bus whose broker is gone: every call throws.</summary>
    public class RefusingBus : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException("The broker is gone.");
    }
}
