using System.Diagnostics;
using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The check of <see cref="RansomwareTripwireWatchType"/>: scans each folder with a
/// <see cref="FolderScanner"/>, compares the counts with the previous scan kept in the watch's
/// state, and compares each canary file's signature with the one seen first.
/// </summary>
public sealed class RansomwareRuntime : IWatchRuntime
{
    private readonly List<string> _folders;
    private readonly List<string> _canaries;
    private readonly HashSet<string> _extensions;
    private readonly int _maxFiles;
    private readonly TimeSpan _within;
    private readonly bool _names;
    private readonly FolderScanner _scan;

    /// <summary><paramref name="scan"/> is injectable; by default <see cref="RansomwareScanner.Scan"/>.</summary>
    public RansomwareRuntime(WatchConfig config, FolderScanner? scan = null)
    {
        var s = new WatchSettings(config);
        _folders = FileHashWatchType.ParsePaths(s.Str("Paths"));
        _canaries = FileHashWatchType.ParsePaths(s.Str("CanaryFiles"));
        _extensions = [.. RansomwareScanner.BuiltInExtensions, .. RansomwareTripwireWatchType.ParseExtensions(s.Str("ExtraExtensions")) ?? []];
        _maxFiles = Math.Clamp(s.Int("MaxFiles", 200), 5, 1_000_000);
        _within = TimeSpan.FromMinutes(Math.Clamp(s.Int("WithinMinutes", 5), 1, 1440));
        _names = s.Bool("IncludeNames", false);
        _scan = scan ?? RansomwareScanner.Scan;
    }

    public Task<WatchCheckResult> CheckAsync(WatchContext context, DateTimeOffset now, CancellationToken ct)
    {
        var events = new List<WatchEvent>();
        var errors = new List<string>();
        var counts = new List<string>();
        var clock = Stopwatch.StartNew();
        var filesLeft = RansomwareScanner.MaxTotalFiles;
        var partly = false;

        foreach (var folder in _folders)
        {
            // Every folder shares the one file count and time budget of the whole sweep.
            var budget = RansomwareScanner.TotalBudget - clock.Elapsed;
            if (filesLeft <= 0 || budget <= TimeSpan.Zero) { partly = true; break; }
            var scan = _scan(folder, (now - _within).UtcDateTime, _extensions, filesLeft, budget, ct);
            if (scan.Error is not null) { errors.Add(scan.Error); continue; }
            filesLeft -= scan.FilesSeen;
            partly |= scan.Truncated;
            counts.Add($"{folder}: {scan.Recent:N0} changed of {scan.FilesSeen:N0}");

            // The first scan of a folder is the baseline: what is there already is not reported.
            var key = "ransom|" + folder.ToLowerInvariant();
            var previous = ParseCounts(context.State.Get(key));
            context.State.Set(key, scan.Recent.ToString(CultureInfo.InvariantCulture) + ":" + scan.Ransom.ToString(CultureInfo.InvariantCulture));
            if (previous is null) continue;

            // A spike: over the limit and risen by at least half the limit since the previous scan.
            if (scan.Recent > _maxFiles && scan.Recent - previous.Value.Recent >= _maxFiles / 2.0)
            {
                events.Add(WatchText.Alert(context, $"{scan.Recent:N0} files changed within {WatchText.Duration(_within)} in {folder}",
                    Lines($"Limit: {_maxFiles:N0}; {previous.Value.Recent:N0} at the previous scan.", scan.RecentSamples)));
            }
            if (scan.Ransom > previous.Value.Ransom)
            {
                events.Add(WatchText.Alert(context, $"files with a ransomware extension appeared in {folder}",
                    Lines($"{scan.Ransom:N0} such files now, {previous.Value.Ransom:N0} before.", scan.RansomSamples)));
            }
        }

        foreach (var canary in _canaries)
        {
            var signature = RansomwareScanner.CanarySignature(canary);
            var key = "canary|" + canary.ToLowerInvariant();
            var before = context.State.Get(key);
            context.State.Set(key, signature);
            if (before is not null && before != signature)
            {
                events.Add(WatchText.Alert(context, signature == "missing" ? "a canary file was deleted" : "a canary file was changed",
                    _names ? [canary] : null));
            }
        }

        var detail = string.Join("; ", counts) + (partly ? " (only partly scanned: too many files or too slow)" : "");
        if (errors.Count > 0) detail = string.Join(" ", errors) + (detail.Length > 0 ? " " + detail : "");
        if (events.Count > 0) return Task.FromResult(WatchCheckResult.Alert(detail, events));
        return Task.FromResult(errors.Count > 0 ? WatchCheckResult.Error(detail) : WatchCheckResult.Ok(detail));
    }

    /// <summary>The counts line, and the example names only when the operator asked for them.</summary>
    private List<string> Lines(string line, List<string> samples) =>
        [line, .. _names ? samples.Select(n => WatchText.Clip(n, 120)) : []];

    private static (int Recent, int Ransom)? ParseCounts(string? text)
    {
        var parts = (text ?? "").Split(':');
        return parts.Length == 2 && int.TryParse(parts[0], CultureInfo.InvariantCulture, out var recent)
            && int.TryParse(parts[1], CultureInfo.InvariantCulture, out var ransom)
            ? (recent, ransom)
            : null;
    }
}
