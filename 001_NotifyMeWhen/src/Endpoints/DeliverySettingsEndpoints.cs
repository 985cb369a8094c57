/*
 * Registers the delivery HTTP routes: read and save delivery settings, send a test message by
 * email or webhook, and list a watch's recent runs. Each of the four handlers first checks
 * MonitorEndpoints.IsLocal and returns 403 when it fails. Saving runs in a fixed order of trim,
 * validate, secret-reuse check and then Save, and answers with the display form reloaded from the
 * store. The test route instead reads the runtime form of the saved settings.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Endpoints;

public static class DeliveryEndpoints
{
    public static void MapDeliveryEndpoints(this WebApplication app)
    {
        // Answers with the display form of the settings, not the runtime form the test route uses.
        app.MapGet("/api/delivery/settings", (HttpContext context)
            => MonitorEndpoints.IsLocal(context)
                ? Results.Ok(DeliverySettingsStore.Default.LoadForDisplay())
                : Results.StatusCode(StatusCodes.Status403Forbidden))
            .WithName("GetDeliverySettings").WithTags("Delivery");

        app.MapPost("/api/delivery/settings", (HttpContext context, DeliverySettings posted) =>
            {
                if (!MonitorEndpoints.IsLocal(context)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                // Trimming comes first so the validator and the reuse check both see the values
                // exactly as they will be saved.
                var cleaned = DeliverySettingsStore.Trim(posted);
                var error = DeliverySettingsValidator.Validate(cleaned);
                if (error is not null) return Results.BadRequest(new { message = error });
                var store = DeliverySettingsStore.Default;
                // Runs only after validation passes; a non-null string is the reason the save is
                // refused.
                var reuseError = store.SecretReuseError(cleaned);
                if (reuseError is not null) return Results.BadRequest(new { message = reuseError });
                store.Save(cleaned);
                // Reloads from the store rather than echoing the posted body, so the caller sees
                // the display form.
                return Results.Ok(store.LoadForDisplay());
            })
            .WithName("SaveDeliverySettings").WithTags("Delivery");

        // Sends a single test message through the saved channel configuration.
        app.MapPost("/api/delivery/settings/test", async (HttpContext context, DeliveryTestRequest request, CancellationToken ct) =>
            {
                if (!MonitorEndpoints.IsLocal(context)) return Results.StatusCode(StatusCodes.Status403Forbidden);

                var settings = DeliverySettingsStore.Default.LoadForRuntime();
                // The linked source cancels when the client aborts the request or when the
                // 50-second limit below fires.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

                try
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(50));

                    // Matching is exact and case-sensitive, so "email" falls through to the
                    // default branch.
                    switch (request.Channel)
                    {
                        case "Email":
                            var to = request.To?.Trim();
                            if (!PingMonitorValidator.IsValidEmail(to))
                                return Results.BadRequest(new { message = "Enter the address to send the test message to." });
                            // The sender's 45-second timeout sits inside the 50-second overall
                            // limit.
                            await new SmtpReportSender(TimeSpan.FromSeconds(45))
                                .SendTestAsync(settings, to!, Environment.MachineName, cts.Token);
                            return Results.Ok(new { message = $"Test message sent to {to}." });

                        case "Teams":
                        case "Slack":
                            // Only "Teams" and "Slack" reach this branch, so anything not "Slack"
                            // is Teams.
                            var kind = request.Channel == "Slack" ? WebhookKind.Slack : WebhookKind.Teams;
                            // The handler reads a null result as meaning no default webhook is
                            // saved for this kind.
                            var url = DeliveryWebhooks.Resolve(kind, null, settings);
                            if (url is null) return Results.BadRequest(new { message = $"No default {request.Channel} webhook is saved." });
                            var payload = new WebhookMessage("NotifyMeWhen test",
                                $"From {Environment.MachineName}. Watches can post to this channel.", null, null).ToJson(kind);
                            await WebhookPoster.Shared.PostAsync(kind, url, payload, cts.Token);
                            return Results.Ok(new { message = $"Test posted to {request.Channel}." });

                        default:
                            return Results.BadRequest(new { message = "Unknown channel." });
                    }
                }
                catch (DeliveryException ex)
                {
                    return Results.BadRequest(new { message = ex.Message });
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    return Results.BadRequest(new { message = "The test didn't finish within 50 seconds." });
                }
            })
            .WithName("TestDelivery").WithTags("Delivery");

        // Recent run history for a watch.
        app.MapGet("/api/reports/{id}/runs", (HttpContext context, string id, int? max) =>
            {
                if (!MonitorEndpoints.IsLocal(context)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                if (!Guid.TryParse(id, out var guid)) return Results.BadRequest(new { message = "Invalid watch id." });
                // Example values for max: null becomes 100, 0 becomes 1, 5000 becomes 1000.
                // guid.ToString() gives the lowercase hyphenated form, so differently written ids
                // for the same Guid query the same key.
                var entries = ReportServices.Default.RunLog.Recent(guid.ToString(), Math.Clamp(max ?? 100, 1, 1000));
                return Results.Ok(entries.Select(r => r.ToView()).ToList());
            })
            .WithName("GetReportRuns").WithTags("Delivery");
    }
}
