using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;
namespace NotifyMeWhen.Endpoints;
/// <summary>
/// Endpoints for the Page Watch monitor: the change-history route. Local-only, like every
/// other endpoint here.
/// </summary>
public static class PageWatchEndpoints
{
    public static void MapPageWatchEndpoints(this WebApplication app, IPageChangeHistory? history = null)
    {
        // `history` is a test seam; otherwise the shared history from
        // PageWatchServices.Default is read.
        app.MapGet("/api/watches/{id}/history", (HttpContext context, string id, int? max) =>
        {
            if (!MonitorEndpoints.IsLocal(context))
                return Results.StatusCode(403);

            // Only ids that parse as a Guid get through, so the lookup key cannot be an arbitrary
            // string.
            if (!Guid.TryParse(id, out var idGuid))
                return Results.BadRequest(new { error = "Invalid watch id." });

            var source = history ?? PageWatchServices.Default.History;
            // The key is re-formatted from the parsed Guid, so "{ABC…}" or uppercase input reaches
            // the store in the same lowercase hyphenated form. A missing max means 200; other
            // values are clamped, e.g. 0 gives 1 and 5000 gives 1000.
            return Results.Ok(source.Recent(idGuid.ToString(), Math.Clamp(max ?? 200, 1, 1000)));
        }).WithName("GetPageWatchHistory").WithTags("Watches");
    }
}
