using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Endpoints;

/// <summary>The heartbeat receiver — the one API surface that goes PAST the "local IP only" rule:
/// outbound job scripts POST here, so anyone who can reach the service can send them. A key string
/// is a password. So these endpoints forgo IP allow-listing and get a miss-based limit instead:
/// EACH caller — keyed on the remote IP the connection itself reports — gets MaxMisses unknown-key
/// attempts per MissWindow before it's blocked for the rest of that window; once blocked, EVERY
/// request from that IP gets a 429, probing or not.</summary>
public static class HeartbeatEndpoints
{
    /// <summary>Unknown-key requests a caller gets per MissWindow before being blocked. Counts per
    /// caller across all its watches.</summary>
    private const int MaxMisses = 10;
    /// <summary>
    /// One minute per window; with MaxMisses of 10 that allows at most ten unknown keys per caller
    /// per minute before every request gets a 429.
    /// </summary>
    private static readonly TimeSpan MissWindow = TimeSpan.FromMinutes(1);
    /// <summary>caller IP -> (misses in the current MissWindow, when that window started). ConcurrentDictionary.
    /// AddOrUpdate keeps the count/timestamp update atomic per key; entries age out of their window
    /// either reset in place (the next AddOrUpdate update) or simply stop matching the window check —
    /// no background cleanup task; a size guard below sweeps out stale entries only when it matters.</summary>
    private static readonly ConcurrentDictionary<string, (int Misses, DateTimeOffset WindowStart)> Misses = new();

    public const string PathPrefix = "/api/heartbeat/";

    /// <summary>Local callers anywhere, heartbeat paths from ANYONE (their own guard — see the
    /// per-caller miss limit below). Every other remote request gets a 403.</summary>
    public static void UseLocalOnlyExceptHeartbeat(this WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            // Path match ignores case and is by whole segment, so "/api/heartbeat" and anything
            // under it pass from any address; other remote paths stop here with a 403 and never
            // reach next().
            if (context.Request.Path.StartsWithSegments(PathPrefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                || MonitorEndpoints.IsLocal(context))
                await next();
            else
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
        });
    }

    public static void MapHeartbeatEndpoints(this WebApplication app)
    {
        app.MapMethods("/api/heartbeat/{key}", ["GET", "POST"], async (HttpContext context, string key) =>
        {
            // All callers with no reported remote address share the "unknown" bucket, so they are
            // counted and blocked together.
            var caller = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            // Checked before the key lookup, so a blocked caller gets a 429 even when its key
            // would have matched, and no further misses are counted.
            if (IsBlocked(caller))
                return Results.StatusCode(StatusCodes.Status429TooManyRequests);

            var matched = await RecordAsync(key, DateTimeOffset.UtcNow);
            // Only unknown keys count toward the limit; a matching key never resets or lowers the
            // caller's miss count.
            if (!matched)
                Miss(caller);
            return matched ? Results.Ok(new { matched }) : Results.NotFound();
        })
        .WithName("Heartbeat")
        .WithTags("Watches");
    }

    /// <summary>The pure core: set heartbeatLastUtc on every heartbeat watch whose key matches,
    /// and say whether ANY did.</summary>
    internal static async Task<bool> RecordAsync(string key, DateTimeOffset now)
    {
        // Keys failing the pattern return false without reading the store, yet still count as a
        // miss for the caller.
        if (!HeartbeatWatchType.KeyPattern().IsMatch(key))
            return false;
        var wanted = Encoding.UTF8.GetBytes(key);
        var configs = await WatchStore.GetAllAsync();
        var matched = false;
        foreach (var config in configs.Where(w => w.Type == "heartbeat"))
        {
            // A watch with no "Key" setting compares as empty bytes, which a wanted key of nonzero
            // length can never equal.
            var stored = Encoding.UTF8.GetBytes(config.Settings.GetValueOrDefault("Key") ?? "");
            // The length check comes first because FixedTimeEquals returns false for unequal
            // lengths anyway; the timing guard is only for keys of equal length.
            if (stored.Length != wanted.Length || !CryptographicOperations.FixedTimeEquals(stored, wanted))
                continue;
            // Every matching watch is stamped, not just the first; the round-trip "O" format keeps
            // the UTC offset in the stored text.
            new SqliteWatchStateStore(config.Id).Set("heartbeatLastUtc", now.ToString("O"));
            matched = true;
        }
        return matched;
    }

    /// <summary>Has this caller used up its MaxMisses unknown-key attempts within the current MissWindow?
    /// Once blocked, the caller stays blocked for the REST of that window; Miss()'s AddOrUpdate
    /// restarts the window by its own elapsed check regardless of count.</summary>
    private static bool IsBlocked(string caller)
        => Misses.TryGetValue(caller, out var entry)
            && DateTimeOffset.UtcNow - entry.WindowStart < MissWindow
            && entry.Misses >= MaxMisses;

    /// <summary>Register one unknown-key attempt for this caller. A window that's already elapsed
    /// restarts at 1, so occasional stragglers can't slowly lock a caller out. Overrunning 1000
    /// callers sweeps out EVERY already-elapsed window at once, from a snapshot list.</summary>
    private static void Miss(string caller)
    {
        var now = DateTimeOffset.UtcNow;
        Misses.AddOrUpdate(caller,
            _ => (1, now),
            (_, old) => now - old.WindowStart > MissWindow ? (1, now) : (old.Misses + 1, old.WindowStart));

        // Sweeping runs only when a miss pushes the count past 1000; live windows are kept, so the
        // dictionary can stay above 1000.
        if (Misses.Count <= 1000)
            return;
        // ToList snapshots the keys before removing, so no removal happens during the enumeration
        // of Misses.
        foreach (var stale in Misses.Where(kv => now - kv.Value.WindowStart > MissWindow).Select(kv => kv.Key).ToList())
            Misses.TryRemove(stale, out _);
    }
}
