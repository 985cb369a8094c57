using System;
using System.IO;
using Serilog;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Deletes report folders that nothing else cleans up.
///
/// <para>A folder normally goes when its last channel is cleared, or when its watch is deleted and
/// <see cref="ReportRunCleanup"/> runs. This removes any folder under the root that hasn't been written to
/// for two days.</para>
/// </summary>
public static class ReportFileSweeper
{
    /// <summary>
    /// The last sweep time is shared by every report, so one sweep covers the whole root.
    /// </summary>
    static readonly object Gate = new();
    static DateTimeOffset _lastSweep = DateTimeOffset.MinValue;

    /// <summary>At most once every six hours, so the checks aren't all walking the directory each time.</summary>
    public static void SweepIfDue(string root, DateTimeOffset now)
    {
        lock (Gate)
        {
            if (now - _lastSweep < TimeSpan.FromHours(6)) return;
            // The time is set inside the lock before sweeping, so two checks arriving together
            // don't both sweep.
            _lastSweep = now;
        }
        Sweep(root, now - TimeSpan.FromDays(2));
    }

    public static int Sweep(string root, DateTimeOffset olderThan)
    {
        var removed = 0;
        try
        {
            if (!Directory.Exists(root)) return 0;
            foreach (var folder in Directory.EnumerateDirectories(root))
            {
                // Only top-level folders are judged, by their own last write time, which changes
                // when their entries change.
                if (Directory.GetLastWriteTimeUtc(folder) < olderThan.UtcDateTime)
                {
                    ScheduledReportRuntime.DeleteFolder(folder);
                    removed++;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not sweep the report folder {Root}", root);
        }
        return removed;
    }
}
