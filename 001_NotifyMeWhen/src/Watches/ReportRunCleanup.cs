namespace NotifyMeWhen.Watches;

/// <summary>
/// Removes a watch's saved results when the watch itself is deleted, so a result that was never picked
/// up because its channels were down isn't left behind on disk with nothing to sweep it.
/// </summary>
public static class ReportRunCleanup
{
    public static void DeleteForWatch(string watchId, IReportRunLog? log = null)
    {
        // DeleteAll returns the removed runs so their folders can be deleted after the records are
        // gone.
        foreach (var run in (log ?? ReportServices.Default.RunLog).DeleteAll(watchId))
            ScheduledReportRuntime.DeleteFolder(run.FolderPath);
    }
}
