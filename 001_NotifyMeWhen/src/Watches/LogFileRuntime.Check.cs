/*
 * Tails a log file by byte offset, which is kept in the watch's state under OffsetKey. The first
 * check only records the file's current end. Each later check reads at most MaxBytesPerCheck bytes
 * from the saved offset and splits the whole lines among them. It collects the lines IsMatch
 * accepts, then moves the offset just past the last newline read. Matches produce one alert whose
 * body lists the clipped lines when _details is set.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace NotifyMeWhen.Watches;

/// <summary>The check half of <see cref="LogFileRuntime"/>: reads what was appended since the saved offset.</summary>
public sealed partial class LogFileRuntime
{
    public Task<WatchCheckResult> CheckAsync(WatchContext context, DateTimeOffset now, CancellationToken ct)
    {
        if (!File.Exists(_path)) return Task.FromResult(WatchCheckResult.Error("Not found: " + _path));

        var matches = new List<string>();
        var lines = 0;
        var outOfTime = false;
        try
        {
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var length = stream.Length;
            // A missing or unparsable offset counts as the first check, so nothing already in the
            // file is reported.
            if (!long.TryParse(context.State.Get(OffsetKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset))
            {
                // Watching from now: only lines added after the watch starts are checked.
                context.State.Set(OffsetKey, length.ToString(CultureInfo.InvariantCulture));
                return Task.FromResult(WatchCheckResult.Ok("Watching " + Path.GetFileName(_path) + " from its end."));
            }
            // A smaller file than the saved offset is a new log after a roll-over: read it from its start.
            if (length < offset) offset = 0;

            // The read is capped, so a large backlog is worked through over several checks; with
            // offset 4000 and length 5000, 1000 bytes are read if the cap allows.
            var toRead = (int)Math.Min(length - offset, MaxBytesPerCheck);
            var buffer = new byte[toRead];
            stream.Seek(offset, SeekOrigin.Begin);
            var read = 0;
            // Read can return fewer bytes than asked, and returns 0 if the file shrank meanwhile,
            // so read may end below toRead.
            while (read < toRead) { var got = stream.Read(buffer, read, toRead - read); if (got == 0) break; read += got; }

            // Only whole lines are stepped past; a half-written last line is read on the next check.
            var lastBreak = read == 0 ? -1 : Array.LastIndexOf(buffer, (byte)'\n', read - 1);
            if (lastBreak < 0)
            {
                // A full buffer with no newline holds one overlong line; stepping past it keeps
                // the check from stalling there forever.
                if (read >= MaxBytesPerCheck) context.State.Set(OffsetKey, (offset + read).ToString(CultureInfo.InvariantCulture));
                return Task.FromResult(WatchCheckResult.Ok("No new lines."));
            }

            var clock = Stopwatch.StartNew();
            foreach (var raw in Encoding.UTF8.GetString(buffer, 0, lastBreak + 1).Split('\n'))
            {
                ct.ThrowIfCancellationRequested();
                var line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                lines++;
                // Lines left after the time limit are still stepped past by the offset below, so
                // they are never matched.
                if (clock.Elapsed > MaxMatchingTime) { outOfTime = true; break; }
                if (IsMatch(line)) matches.Add(line);
            }
            // With offset 100 and lastBreak 49, the next check starts at byte 150, just after that
            // newline.
            context.State.Set(OffsetKey, (offset + lastBreak + 1).ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(WatchCheckResult.Error("Can't read " + _path + ": " + WatchText.Clip(e.Message, 160)));
        }

        var detail = $"{lines:N0} new line(s), {matches.Count:N0} matching" + (outOfTime ? " (matching stopped after 20 seconds; the rest was skipped)" : "");
        if (matches.Count == 0) return Task.FromResult(WatchCheckResult.Ok(detail));
        var body = new List<string> { "File: " + _path };
        if (_details) body.AddRange(WatchText.Capped(matches.Select(m => WatchText.Clip(m, 300)).ToList()));
        return Task.FromResult(WatchCheckResult.Alert(detail,
            [WatchText.Alert(context, $"{matches.Count} new matching line(s) in {Path.GetFileName(_path)}", body)]));
    }
}
