using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches a folder: how many files, how big, or how old its oldest file — and can raise the
/// alert while that number is growing, which catches a backup, export or download that has
/// started and is filling the disk faster than you expected.
/// </summary>
public sealed class FolderSizeRuntime : IWatchRuntime
{
    /// <summary>Stops a huge (or absurdly deep) folder from burning a whole interval enumerating it.</summary>
    private const int MaxFiles = 500_000;

    /// <summary>
    /// Settings are read once here; changing the watch means building a new runtime, which also
    /// empties the growth history and the latch.
    /// </summary>
    private readonly string _path;
    private readonly string[] _patterns;
    private readonly bool _sub;
    private readonly string _measure;          // what we report and compare
    private readonly bool _growth;             // true = alert while measure increases fast
    private readonly double _limit;
    private readonly TimeSpan _within;
    private readonly AlertLatch _latch;

    // (time, value) samples over the growth window
    private readonly Queue<(DateTimeOffset Time, double Value)> _history = new();

    public FolderSizeRuntime(WatchConfig config)
    {
        var s = new WatchSettings(config);
        _path = s.Str("Path", "");
        _patterns = SplitPatterns(s.Str("Pattern", "*"));
        _sub = s.Bool("SubFolders", false);
        _measure = s.Str("Measure", "Number of files");
        _growth = s.Str("Rule", "") == "Grows by more than the limit";
        _limit = s.Int("Limit", 1000);
        // Clamped to 1 minute..7 days, so a zero or negative setting can't make a window that
        // drops every earlier sample.
        _within = TimeSpan.FromMinutes(Math.Clamp(s.Int("WithinMinutes", 30), 1, 10_080));
        // At least one check must agree before raising; a 0 or negative setting becomes 1.
        _latch = new AlertLatch(Math.Max(1, s.Int("ConsecutiveChecks", 2)), 2);
    }

    internal static string[] SplitPatterns(string text)
    {
        var parts = text.Split([';', ','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Text of only separators or blanks still means "every file", never "no file".
        return parts.Length == 0 ? ["*"] : parts;
    }

    internal static bool NameMatches(string[] patterns, ReadOnlySpan<char> name)
    {
        foreach (var p in patterns)
            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p.AsSpan(), name, true))
                return true;
        return false;
    }

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        long files = 0;
        long size = 0;
        DateTime? oldest = null;
        var truncated = false;

        try
        {
            if (!Directory.Exists(_path))
                return Task.FromResult(WatchCheckResult.Error($"Folder not found: {_path}"));

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = _sub,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = 0
            };
            var patterns = _patterns;

            // Length + LastWriteTimeUtc come free with the find data the OS already returned —
            // no per-file stat, so a million files cost enumeration, not a million system calls
            var e = new System.IO.Enumeration.FileSystemEnumerable<(long Length, DateTime Modified)>(_path,
                    static (ref e) => (e.Length, e.LastWriteTimeUtc.UtcDateTime), options)
            {
                // Captures the local copy of the patterns, so the predicate doesn't touch the
                // instance.
                ShouldIncludePredicate = (ref e) => !e.IsDirectory && NameMatches(patterns, e.FileName),
                ShouldRecursePredicate = static (ref e) =>
                    !e.Attributes.HasFlag(FileAttributes.ReparsePoint) // mount points / junctions / symlinks can form cycles
            };

            foreach (var file in e)
            {
                files++;
                size += file.Length;
                if (oldest is null || file.Modified < oldest)
                    oldest = file.Modified;

                // Counting stops at MaxFiles+1, so "truncated" means strictly more than the cap.
                if (files > MaxFiles)
                {
                    truncated = true;
                    break;
                }

                // 0x3FF masks the low 10 bits, so cancellation is checked once every 1,024 files.
                if ((files & 0x3FF) == 0)
                    ct.ThrowIfCancellationRequested();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Task.FromResult(WatchCheckResult.Error($"Can't read {_path}: {WatchText.Clip(ex.Message, 200)}"));
        }

        // Example: with a cap of 500,000 and a limit of 1,000, a truncated count of 500,001 is
        // still above the limit, so the result stands.
        if (truncated && (_measure != "Number of files" || _growth || _limit >= MaxFiles))
        {
            // Counting to MaxFiles+1 still answers a file-count limit below the cap; every other
            // measure would be an under-count, so refuse rather than guess.
            return Task.FromResult(WatchCheckResult.Error($"More than {MaxFiles:N0} files: narrow the folder or the file names."));
        }

        var mb = size / 1_048_576.0; // binary megabytes, the unit Explorer shows
        // Clamped at 0 so a file dated in the future doesn't give a negative age; an empty folder
        // has age 0.
        var ageMinutes = oldest is null ? 0.0 : Math.Max(0, (now.UtcDateTime - oldest.Value).TotalMinutes);

        // The extra file counted to detect truncation is taken off, so the text reads "More than
        // 500,000".
        var live = $"{(truncated ? "More than " : "")}{files - (truncated ? 1 : 0):N0} file(s), {mb:N1} MB" +
                   (oldest is null ? "" : $", oldest {WatchText.Duration(TimeSpan.FromMinutes(ageMinutes))}");

        double measure = _measure switch
        {
            "Total size (MB)" => mb,
            "Age of the oldest file (minutes)" => ageMinutes,
            _ => files
        };
        var unit = _measure switch
        {
            "Total size (MB)" => "MB",
            "Age of the oldest file (minutes)" => "minutes",
            _ => "files"
        };

        bool holds;
        string reason;
        if (_growth)
        {
            _history.Enqueue((now, measure));
            // At least one sample always stays, so Peek below never sees an empty queue.
            while (_history.Count > 1 && now - _history.Peek().Time > _within)
                _history.Dequeue();

            // The first check compares the sample with itself: a gain of 0, which never exceeds a
            // non-negative limit.
            var gained = measure - _history.Peek().Value;
            holds = gained > _limit;
            reason = $"grew by {gained:N0} {unit} in {WatchText.Duration(now - _history.Peek().Time)} (limit {_limit:N0} in {WatchText.Duration(_within)})";
            if (_history.Count <= 1)
                live += "; measuring growth...";
            else
                live += $"; change over the window: {gained:+#,##0;-#,##0;0} {unit}";
        }
        else
        {
            // Example: with a limit of 1,000, the alert raises above 1,000 and clears only at 950
            // or below.
            var hold = _latch.Active ? _limit * 0.95 : _limit; // hysteresis so it doesn't flap
            holds = measure > hold;
            reason = $"{measure:N0} {unit} (limit {_limit:N0})";
        }

        // Raise and clear each send one email; in the steady state only the status is reported.
        return Task.FromResult(_latch.Update(holds) switch
        {
            LatchChange.Raised => WatchCheckResult.Alert(live,
                [WatchText.Alert(ctx, "folder " + _path + " is piling up",
                    [live, $"{_measure}: {reason}"])]),
            LatchChange.Cleared => WatchCheckResult.Ok(live, [WatchText.Alert(ctx, "folder " + _path + " is back to normal", [live])]),
            _ => _latch.Active ? WatchCheckResult.Alert(live, null) : WatchCheckResult.Ok(live, null)
        });
    }
}
