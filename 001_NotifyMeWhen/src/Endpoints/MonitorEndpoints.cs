/*
 * Maps local-only HTTP endpoints. One queues an email notification on the Wolverine message bus
 * after license and input checks. The others list, save and delete ping monitors and start/stop
 * watches. Every handler first calls IsLocal and returns 403 to non-loopback callers. Save routes
 * fill in a fresh GUID when the id is blank, normalize the config, reject non-GUID ids, validate,
 * then upsert to the matching static store and echo the saved config. Listing reads views from the
 * hosted services, while saving and deleting go straight to the stores.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NotifyMeWhen.Licensing;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Notifications;
using System.Net;
using Wolverine;
namespace NotifyMeWhen.Endpoints;
/// <summary>
/// Endpoints for the embedded monitors and the external notify API. Local-only.
/// </summary>
public static class MonitorEndpoints
{
    /// <summary>
    /// Both limits count string Length, so they are in UTF-16 characters rather than bytes.
    /// </summary>
    private const int MaxSubjectLength = 200;
    private const int MaxBodyLength = 8000;

    public static void MapMonitorEndpoints(this WebApplication app)
    {
        // Checks run in a fixed order (locality 403, license 402, channel, recipients, subject,
        // body), and the first failure decides the response.
        app.MapPost("/api/notify", async (HttpContext context, NotifyRequest request, IMessageBus bus) =>
        {
            if (!IsLocal(context))
                return Results.StatusCode(403);

            // A calling tool must not be able to trigger NotifyMeWhen's alert pipeline without a license.
            if (!MonitoringGate.Allowed())
                return Results.Json(
                    new { error = "NotifyMeWhen is not licensed - alerts are paused. Start a free trial or activate a license in NotifyMeWhen's License window." },
                    statusCode: 402);

            // The comparison ignores case, so "email" or "EMAIL" passes, while a null or missing
            // channel is rejected.
            if (!string.Equals(request.Channel, "Email", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { error = "Only the Email channel is available right now." });

            var recipientError = PingMonitorValidator.ValidateRecipients(request.Recipients);
            if (recipientError != null)
                return Results.BadRequest(new { error = recipientError });

            // Whitespace-only subjects are rejected, and length is measured before trimming, so
            // 198 characters plus three trailing spaces fails even though the trimmed text would
            // fit.
            if (string.IsNullOrWhiteSpace(request.Subject) || request.Subject.Length > MaxSubjectLength)
                return Results.BadRequest(new { error = $"Subject is required (up to {MaxSubjectLength} characters)." });

            if (string.IsNullOrWhiteSpace(request.Body) || request.Body.Length > MaxBodyLength)
                return Results.BadRequest(new { error = $"Body is required (up to {MaxBodyLength} characters)." });

            // The body arrives as plain text; the Email consumer needs it HTML-encoded with
            // line breaks converted.
            var semanticHtml = WebUtility.HtmlEncode(request.Body)
                .Replace("\r\n", "\n")
                .Replace("\n", "<br/>");

            // Only the subject is trimmed here; the encoded body is published as is, and the
            // caller gets 202 with the id returned by the publisher.
            var id = await NotificationPublisher.PublishAsync(
                bus, "Email", request.Recipients, request.Subject.Trim(), semanticHtml);
            return Results.Accepted(value: new { id });
        }).WithName("QueueNotification").WithTags("Monitors");

        app.MapGet("/api/monitors/ping", async (HttpContext context, PingMonitorHostedService monitors) =>
        {
            if (!IsLocal(context))
                return Results.StatusCode(403);

            var monitorViews = await monitors.GetViewsAsync();
            return Results.Ok(monitorViews);
        }).WithName("GetPingMonitors").WithTags("Monitors");

        app.MapPost("/api/monitors/ping", async (HttpContext context, PingMonitorConfig config) =>
        {
            if (!IsLocal(context))
                return Results.StatusCode(403);

            // Trim name, host and recipients before storing - leading/trailing whitespace is
            // almost always an accidental paste.
            config = config with
            {
                Id = string.IsNullOrWhiteSpace(config.Id) ? Guid.NewGuid().ToString() : config.Id,
                Name = config.Name?.Trim() ?? string.Empty,
                Host = config.Host?.Trim() ?? string.Empty,
                Recipients = config.Recipients?.Select(r => r?.Trim() ?? string.Empty)
                    .Where(r => r.Length > 0).ToList() ?? []
            };

            // Only a client-supplied id can fail here, since a generated id is always a GUID;
            // "abc" is rejected before any validation or store write.
            if (!Guid.TryParse(config.Id, out _))
                return Results.BadRequest(new { error = "Invalid monitor id." });

            // Validation sees the trimmed values, so a name of only spaces reaches the validator
            // as an empty string.
            var error = PingMonitorValidator.Validate(config);
            if (error != null)
                return Results.BadRequest(new { error });

            await PingMonitorStore.UpsertAsync(config);
            return Results.Ok(config);
        }).WithName("SavePingMonitor").WithTags("Monitors");

        app.MapDelete("/api/monitors/ping/{id}", async (HttpContext context, string id) =>
        {
            if (!IsLocal(context))
                return Results.StatusCode(403);

            // The route id is passed through without a GUID check; when the store reports nothing
            // removed, the caller gets 404.
            var removed = await PingMonitorStore.DeleteAsync(id);
            return removed ? Results.NoContent() : Results.NotFound();
        }).WithName("DeletePingMonitor").WithTags("Monitors");

        app.MapGet("/api/monitors/startstop", async (HttpContext context, StartStopWatchHostedService watches) =>
        {
            if (!IsLocal(context))
                return Results.StatusCode(403);

            var watchViews = await watches.GetViewsAsync();
            return Results.Ok(watchViews);
        }).WithName("GetStartStopWatches").WithTags("Monitors");

        app.MapPost("/api/monitors/startstop", async (HttpContext context, StartStopWatchConfig config) =>
        {
            if (!IsLocal(context))
                return Results.StatusCode(403);

            // The id expression reads config.Id before reassignment, so the blank check uses the
            // incoming id, and the new id is layered over the normalized copy.
            config = StartStopWatchValidator.Normalize(config) with
            {
                Id = string.IsNullOrWhiteSpace(config.Id) ? Guid.NewGuid().ToString() : config.Id
            };

            if (!Guid.TryParse(config.Id, out _))
                return Results.BadRequest(new { error = "Invalid watch id." });

            var error = StartStopWatchValidator.Validate(config);
            if (error != null)
                return Results.BadRequest(new { error });

            await StartStopWatchStore.UpsertAsync(config);
            return Results.Ok(config);
        }).WithName("SaveStartStopWatch").WithTags("Monitors");

        app.MapDelete("/api/monitors/startstop/{id}", async (HttpContext context, string id) =>
        {
            if (!IsLocal(context))
                return Results.StatusCode(403);

            var removed = await StartStopWatchStore.DeleteAsync(id);
            return removed ? Results.NoContent() : Results.NotFound();
        }).WithName("DeleteStartStopWatch").WithTags("Monitors");
    }

    /// <summary>
    /// Decides locality only from the connection's remote address; with no address, the request is
    /// refused.
    /// </summary>
    internal static bool IsLocal(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote == null)
            return false;

        if (remote.IsIPv4MappedToIPv6)
            remote = remote.MapToIPv4();

        return IPAddress.IsLoopback(remote);
    }
}
