/*
 * Registers local-only HTTP endpoints to list watch types and configured watches, and to save,
 * delete and test-run a watch. Save and test both send the posted config through Prepare, which
 * resolves the type, upgrades old settings, fixes the id, normalizes and validates it. Both then
 * ask WatchStore whether a secret is reused before they store or run anything. The test route also
 * swaps masked password fields for stored values before WatchEngine.TestAsync runs the config.
 */
using System.Text.Json;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Endpoints;

public static class WatchEndpoints
{
    public static void MapWatchEndpoints(this WebApplication app)
    {
        // The watch TYPES the engine can run -- each type's fields drive a
        // settings form in the UI, so new types need no UI work.
        app.MapGet("/api/watches/types", (HttpContext context) =>
        {
            // Every handler begins with this check, so a non-local caller gets 403 before any
            // store or engine work happens.
            if (!MonitorEndpoints.IsLocal(context))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            return Results.Ok(WatchTypeRegistry.All.Select(t => t.GetInfo()).ToList());
        })
        .WithName("GetWatchTypes")
        .WithTags("Watches");

        // The configured watches, as the engine sees them.
        app.MapGet("/api/watches", async (HttpContext context, WatchEngine engine) =>
        {
            if (!MonitorEndpoints.IsLocal(context))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            return Results.Ok(await engine.GetViewsAsync());
        })
        .WithName("GetWatches")
        .WithTags("Watches");

        // Create or replace a watch. The body is the WatchConfig with
        // whatever the type's fields hold; id is an optional upsert key.
        app.MapPost("/api/watches", async (HttpContext context, WatchConfig config) =>
        {
            if (!MonitorEndpoints.IsLocal(context))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // Prepare returns null with a message for an unknown type, a malformed id or failed
            // validation; the extra null checks on type and info keep the nullable flow clear.
            var prepared = Prepare(config, out var type, out var info, out var error);
            if (prepared == null || type == null || info == null)
            {
                return Results.BadRequest(new { error });
            }

            // SecretReuseErrorAsync yields a message or null, and the property pattern captures
            // only a non-null message.
            if (await WatchStore.SecretReuseErrorAsync(prepared, info) is { } reuse)
            {
                return Results.BadRequest(new { error = reuse });
            }

            await WatchStore.UpsertAsync(prepared, info);
            // The response is the ForDisplay form of the saved config, not the prepared config
            // itself.
            return Results.Ok(WatchStore.ForDisplay(prepared, info));
        })
        .WithName("SaveWatch")
        .WithTags("Watches");

        // Remove a watch.
        app.MapDelete("/api/watches/{id}", async (HttpContext context, string id) =>
        {
            if (!MonitorEndpoints.IsLocal(context))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var removed = await WatchStore.DeleteAsync(id);
            // An id that DeleteAsync does not remove gives 404; a removal gives 204 with no body.
            return removed ? Results.NoContent() : Results.NotFound();
        })
        .WithName("DeleteWatch")
        .WithTags("Watches");

        // Run a watch once -- the Test button. Secret fields that arrive
        // masked resolve to their stored values first, so testing an edit
        // never makes the user retype a password.
        app.MapPost("/api/watches/test", async (
            HttpContext context, WatchConfig config, CancellationToken ct) =>
        {
            if (!MonitorEndpoints.IsLocal(context))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var prepared = Prepare(config, out var type, out var info, out var error);
            if (prepared == null || type == null || info == null)
            {
                return Results.BadRequest(new { error });
            }

            if (await WatchStore.SecretReuseErrorAsync(prepared, info) is { } reuse)
            {
                return Results.BadRequest(new { error = reuse });
            }

            // The stored watch is loaded only when some Password field holds exactly the mask
            // "********"; any other value, including empty, is tested as sent.
            if (info.Fields.Any(f => f.Kind == "Password"
                                     && prepared.Settings.GetValueOrDefault(f.Key) == "********"))
            {
                var stored = await WatchStore.GetAsync(prepared.Id);
                // If no watch is stored under this id, storedRuntime stays null and each masked
                // field becomes an empty string.
                var storedRuntime = stored == null ? null : WatchStore.ForRuntime(stored, info);
                // Copying into a new ordinal dictionary leaves prepared.Settings unchanged, and
                // the with-expression below builds a new config around the copy.
                var settings = new Dictionary<string, string>(prepared.Settings, StringComparer.Ordinal);
                foreach (var field in info.Fields.Where(f => f.Kind == "Password"
                                                             && settings.GetValueOrDefault(f.Key) == "********"))
                {
                    settings[field.Key] = storedRuntime?.Settings.GetValueOrDefault(field.Key) ?? string.Empty;
                }

                prepared = prepared with { Settings = settings };
            }

            var result = await WatchEngine.TestAsync(prepared, type, ct);
            return Results.Ok(result);
        })
        .WithName("TestWatch")
        .WithTags("Watches");
    }

    internal static WatchConfig? Prepare(
        WatchConfig config, out IWatchType? type, out WatchTypeInfo? info, out string? error)
    {
        // A null Type is looked up as an empty string, so it fails as an unknown kind instead of
        // throwing.
        type = WatchTypeRegistry.Find(config.Type ?? string.Empty);
        info = null;
        error = null;
        if (type == null)
        {
            error = "Unknown kind of watch.";
            return null;
        }

        info = type.GetInfo();

        // Bring settings saved by an earlier version up to the current shape.
        if (type is IUpgradesStoredSettings upgrader)
        {
            // The upgrade runs before id parsing and normalization, on a config whose Type is the
            // registry's own key.
            config = upgrader.Upgrade(config with { Type = type.Type });
        }

        // A blank id gets a fresh Guid, so the save creates a new watch. "abc" fails with "Invalid
        // watch id.", and a valid Guid is rewritten in its standard ToString form.
        var id = Guid.NewGuid();
        if (!string.IsNullOrWhiteSpace(config.Id) && !Guid.TryParse(config.Id, out id))
        {
            error = "Invalid watch id.";
            return null;
        }

        // Id and Type are set after Normalize, so normalization cannot change them.
        var normalized = WatchValidator.Normalize(config, info) with
        {
            Id = id.ToString(),
            Type = type.Type
        };

        // The type's own Validate runs only when the generic field validation returns null.
        error = WatchValidator.Validate(normalized, info) ?? type.Validate(normalized);
        return error == null ? normalized : null;
    }
}
