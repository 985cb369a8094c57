using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// "A network share can't be reached": lists a shared folder (\\server\share\folder) each check
/// and emails when it can't be opened in time, and again when it can.
/// </summary>
public sealed class NetworkShareWatchType : IWatchType
{
    public string Type => "networkshare";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "A network share can't be reached",
        "Email when a shared folder on another machine (a file server, a NAS) can't be opened, and again when it can.",
        DefaultCheckSeconds: 300,
        MinCheckSeconds: 60,
        Fields:
        [
            new("Path", "Shared folder", "Text", "", Required: true,
                Hint: @"As \\server\share or \\server\share\folder. The service's account must be allowed to read it."),
            new("TimeoutSeconds", "Wait for the share (seconds)", "Number", "15", Min: 1, Max: 60),
            new("ConsecutiveChecks", "Must fail for (checks in a row)", "Number", "2", Min: 1, Max: 100),
        ],
        Notice: "Only lists the folder; nothing is read or written. The service runs as its own account, so a share that needs your sign-in reads as 'can't be reached'.");

    public string? Validate(WatchConfig config) =>
        new WatchSettings(config).Str("Path").Trim().Length == 0 ? @"Enter the shared folder, like \\fileserver\share." : null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new NetworkShareRuntime(config);
}

/// <summary>Opens the folder and reads its first entry off the check's thread, within the time limit.</summary>
public sealed class NetworkShareRuntime(WatchConfig config) : IWatchRuntime
{
    private readonly WatchSettings _s = new(config);

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var path = _s.Str("Path").Trim();
        var timeout = TimeSpan.FromSeconds(Math.Clamp(_s.Int("TimeoutSeconds", 15), 1, 60));
        // A share that hangs blocks the file API; the wait gives up on it and leaves it to finish.
        var open = Task.Run(() =>
        {
            if (!Directory.Exists(path)) return "the folder doesn't exist or can't be reached";
            try
            {
                _ = Directory.EnumerateFileSystemEntries(path).FirstOrDefault();
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return ex.Message;
            }
        }, ct);
        string? problem;
        try { problem = await open.WaitAsync(timeout, ct); }
        catch (TimeoutException) { problem = $"it didn't answer within {WatchText.Duration(timeout)}"; }

        var summary = problem is null ? $"{path} can be opened." : $"{path} can't be opened: {problem}";
        return LatchedOutcome.Judge(ctx, _s.Int("ConsecutiveChecks", 2), problem is not null, summary,
            "the network share can't be reached", "the network share can be reached again");
    }
}
