/*
 * Maps four licence routes that each check MonitorEndpoints.IsLocal first and answer a remote
 * caller with a bare 403 before reading anything else. Every route then hands off to AppLicense. A
 * call that succeeds returns the fresh AppLicense.Snapshot(), so the page always gets the same
 * shape back. A failure returns 400 with the error text AppLicense supplied.
 */
using NotifyMeWhen.Licensing;

namespace NotifyMeWhen.Endpoints;

/// <summary>The control-panel page's Licence card calls these. Local-only. GET status ->
/// AppLicense.Snapshot(); POST activate {licenseKey, email?}, import {content} and trial {email?}
/// -> same snapshot (200 / 400 {error}).</summary>
public record LicenseActivateRequest(string LicenseKey, string? Email = null);
public record LicenseTrialRequest(string? Email = null);
public record LicenseImportRequest(string Content);

public static class LicenseEndpoints
{
    public static void MapLicenseEndpoints(this WebApplication app)
    {
        // Status is read-only and needs no body, so only the locality check sits in front of the
        // snapshot.
        app.MapGet("/api/license/status", (HttpContext context) =>
            MonitorEndpoints.IsLocal(context) ? Results.Ok(AppLicense.Snapshot()) : Results.StatusCode(403))
            .WithName("LicenseStatus")
            .WithTags("License");

        app.MapPost("/api/license/activate", async (HttpContext context, LicenseActivateRequest request) =>
        {
            if (!MonitorEndpoints.IsLocal(context))
                return Results.StatusCode(403);
            // The blank check runs on the untrimmed key, so a key of only spaces is refused here
            // with 400 and never reaches ActivateAsync. A null email stays null after `?.Trim()`.
            if (string.IsNullOrWhiteSpace(request.LicenseKey))
                return Results.BadRequest(new { error = "LicenseKey is required." });
            var (ok, error) = await AppLicense.ActivateAsync(request.LicenseKey.Trim(), request.Email?.Trim());
            return ok ? Results.Ok(AppLicense.Snapshot()) : Results.BadRequest(new { error });
        })
        .WithName("LicenseActivate")
        .WithTags("License");

        app.MapPost("/api/license/import", async (HttpContext context, LicenseImportRequest request) =>
        {
            if (!MonitorEndpoints.IsLocal(context))
                return Results.StatusCode(403);
            // Unlike activate, the content is only tested for blank and then passed through
            // untrimmed.
            if (string.IsNullOrWhiteSpace(request.Content))
                return Results.BadRequest(new { error = "The license file is empty." });
            var (ok, error) = await AppLicense.ImportLicenseAsync(request.Content);
            return ok ? Results.Ok(AppLicense.Snapshot()) : Results.BadRequest(new { error });
        })
        .WithName("LicenseImport")
        .WithTags("License");

        app.MapPost("/api/license/trial", async (HttpContext context, LicenseTrialRequest request) =>
        {
            if (!MonitorEndpoints.IsLocal(context))
                return Results.StatusCode(403);
            // The null-conditional passes a null email when the bound request object itself is
            // null, so the trial needs no fields at all.
            var (ok, error) = await AppLicense.StartTrialAsync(request?.Email);
            return ok ? Results.Ok(AppLicense.Snapshot()) : Results.BadRequest(new { error });
        })
        .WithName("LicenseTrial")
        .WithTags("License");
    }
}
