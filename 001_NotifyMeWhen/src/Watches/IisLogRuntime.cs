/*
 * Counts HTTP error responses in an IIS W3C log folder and raises an alert when enough of them
 * fall inside a sliding time window. CheckAsync takes the newest *.log by last write time. On its
 * first run it only records that file's end; later runs call ReadNew on the file being followed
 * and then on the newest, saving the file and byte offset in ctx.State after each. ReadNew reads
 * at most MaxBytesPerCheck of complete lines, maps columns through the #Fields header (cached in
 * state per file, or found by ReadHeader) and collects error hits. Hit times go into an in-memory
 * queue trimmed to the window, and an AlertLatch turns the over-limit test into raise and clear
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    /// <summary>
    /// The position in the log is kept as a byte offset. When IIS rotates to a new file, the rest of the old file is read,
    /// then the new file from its first line.
    /// </summary>
    public sealed class IisLogRuntime : IWatchRuntime
    {
        /// <summary>
        /// State keys for the followed file path and the byte offset reached in it.
        /// </summary>
        private const string FileKey = "iisFile", OffsetKey = "iisOffset";

        /// <summary>How much of a log file is read in one check, so the first check on a busy server doesn't read gigabytes of history. The rest comes round in later checks.</summary>
        private const int MaxBytesPerCheck = 5 * 1024 * 1024;

        /// <summary>
        /// State keys for the last #Fields line seen and the file it came from, so a continuation
        /// read keeps its column map.
        /// </summary>
        private const string FieldsKey = "iisFields", FieldsFileKey = "iisFieldsFile";

        private readonly string _folder;
        private readonly bool _clientToo, _urls;
        private readonly int _count;
        private readonly TimeSpan _within;
        private readonly AlertLatch _latch = new(raiseAfter: 1, clearAfter: 2);
        /// <summary>
        /// Times of hits in the order they were read; held in memory, unlike the file position.
        /// </summary>
        private readonly Queue<DateTimeOffset> _recent = new();

        public IisLogRuntime(WatchConfig config)
        {
            var s = new WatchSettings(config);
            _folder = s.Str("Folder");
            // This text must match the choice offered by IisLogWatchType; any other Rule value
            // counts only 5xx responses.
            _clientToo = s.Str("Rule") == "Client and server errors (4xx and 5xx)";
            // Count is at least 1, so a zero or negative setting still needs one error.
            _count = System.Math.Max(1, s.Int("Count", 10));
            _within = TimeSpan.FromMinutes(System.Math.Clamp(s.Int("WithinMinutes", 5), 1, 1440));
            _urls = s.Bool("IncludeUrls", false);
        }

        public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            if (!Directory.Exists(_folder)) return Task.FromResult(WatchCheckResult.Error("Not found: " + _folder));

            string[] files;
            // Sorted by last write time so the last element is the file IIS is writing now.
            try { files = Directory.GetFiles(_folder, "*.log").OrderBy(f => System.IO.File.GetLastWriteTimeUtc(f)).ToArray(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { return Task.FromResult(WatchCheckResult.Error("Can't read " + _folder + ": " + WatchText.Clip(e.Message, 160))); }
            if (files.Length == 0) return Task.FromResult(WatchCheckResult.Ok("No log files yet."));
            var newest = files[^1];

            var lastFile = ctx.State.Get(FileKey);
            var hits = new List<Hit>();
            try
            {
                if (lastFile == null)
                {
                    // Watching from now: only lines added after the watch starts are counted.
                    ctx.State.Set(FileKey, newest);
                    ctx.State.Set(OffsetKey, new FileInfo(newest).Length.ToString(CultureInfo.InvariantCulture));
                    return Task.FromResult(WatchCheckResult.Ok("Watching " + Path.GetFileName(newest) + " from its end."));
                }

                // The file being followed, then the new one.
                var todo = new List<string>();
                // A followed file that no longer exists is dropped, and the newest file is then
                // read from offset 0.
                if (lastFile != newest && System.IO.File.Exists(lastFile)) todo.Add(lastFile);
                todo.Add(newest);

                // A missing or unparsable offset becomes 0.
                long.TryParse(ctx.State.Get(OffsetKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset);
                foreach (var file in todo)
                {
                    ct.ThrowIfCancellationRequested();
                    // Any file other than the followed one starts from its first byte.
                    if (file != lastFile) offset = 0;
                    var start = offset;
                    offset = ReadNew(file, offset, hits, ctx.State, ct);
                    // Saved after each file, so the next check resumes from the offset reached in
                    // that file.
                    ctx.State.Set(FileKey, file);
                    ctx.State.Set(OffsetKey, offset.ToString(CultureInfo.InvariantCulture));
                    // An older file that had more than one check's worth pending is finished on later checks before the new one.
                    if (file != newest && new FileInfo(file).Length - start > MaxBytesPerCheck) break;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { return Task.FromResult(WatchCheckResult.Error("Can't read the IIS log: " + WatchText.Clip(e.Message, 160))); }

            foreach (var h in hits) _recent.Enqueue(h.At);
            while (_recent.Count > 0 && now - _recent.Peek() > _within) _recent.Dequeue();
            var what = _clientToo ? "error responses" : "server errors";
            var summary = $"{_recent.Count} {what} in the last {WatchText.Duration(_within)}";

            // The latch reports Raised or Cleared only on a change; otherwise the result follows
            // its Active state.
            switch (_latch.Update(_recent.Count >= _count))
            {
                case LatchChange.Raised:
                    var detail = new List<string> { $"Limit: {_count} within {WatchText.Duration(_within)}" };
                    // URLs are grouped only among this check's hits, not the whole window, most
                    // frequent first, clipped to 120 characters and capped at 3.
                    if (_urls && hits.Count > 0)
                        detail.AddRange(WatchText.Capped(hits.GroupBy(h => WatchText.Clip(h.Uri, 120)).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} x {g.Key}").ToList(), 3));
                    return Task.FromResult(WatchCheckResult.Alert(summary,
                        new() { WatchText.Alert(ctx, $"the website is returning errors ({_recent.Count} in {WatchText.Duration(_within)})", detail) }));
                case LatchChange.Cleared:
                    return Task.FromResult(WatchCheckResult.Ok(summary,
                        new() { WatchText.Alert(ctx, "the website's error rate is back to normal", null) }));
            }
            return Task.FromResult(_latch.Active ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary));
        }

        private long ReadNew(string file, long offset, List<Hit> hits, IWatchStateStore state, CancellationToken ct)
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long length = stream.Length;
            if (length < offset) offset = 0; // truncated — logging was restarted; read it again
            // Nothing new: the offset is returned unchanged.
            if (length == offset) return offset;

            var header = state.Get(FieldsKey);
            // The cached header is used only when it came from this same file; otherwise the top
            // of the file is searched.
            var fields = header is not null && stream.Name == state.Get(FieldsFileKey) ? ParseFields(header) : ReadHeader(stream, offset);

            // Reads at most 5 MiB. The checked cast would throw rather than wrap, though Min
            // already keeps the value in range.
            var toRead = checked((int)System.Math.Min(length - offset, MaxBytesPerCheck));
            var buffer = new byte[toRead];
            stream.Seek(offset, SeekOrigin.Begin);
            int read = 0;
            while (read < toRead) { var got = stream.Read(buffer, read, toRead - read); if (got == 0) break; read += got; }

            // Only whole lines are stepped past: the rest of a half-written line is read on the next check, when it's complete.
            var lastBreak = read == 0 ? -1 : System.Array.LastIndexOf(buffer, (byte)'\n', read - 1);
            // With no newline in a short read the offset stays put until the line ends. A full 5
            // MiB buffer with no newline is stepped over whole so reading can't stall on it.
            if (lastBreak < 0) return offset + (read >= MaxBytesPerCheck ? read : 0);

            foreach (var line in Encoding.UTF8.GetString(buffer, 0, lastBreak + 1).Split('\n'))
            {
                ct.ThrowIfCancellationRequested();
                var text = line.TrimEnd('\r');
                if (text.Length == 0) continue;
                // A #Fields line mid-file changes the column layout for the lines after it and is
                // cached for later checks.
                if (text.StartsWith("#Fields:", System.StringComparison.Ordinal))
                {
                    fields = ParseFields(text);
                    state.Set(FieldsKey, text);
                    state.Set(FieldsFileKey, stream.Name);
                    continue;
                }
                // Other directives are skipped, and so are data lines read before any header is
                // known.
                if (text[0] == '#' || fields is null) continue;

                var cells = text.Split(' ');
                if (cells.Length < fields.Count) continue; // a partial line from a rotation moment
                if (!fields.TryGetValue("sc-status", out var statusI)) continue;
                // NumberStyles.None accepts digits only, so a dash or a sign fails to parse and
                // the line is skipped.
                if (!int.TryParse(cells[statusI], NumberStyles.None, CultureInfo.InvariantCulture, out var status)) continue;
                // Example: 404 is a hit only under the 4xx-and-5xx rule; 503 is a hit under both;
                // 600 and above never count.
                bool hit = _clientToo ? status >= 400 : status >= 500;
                if (!hit || status > 599) continue;

                // Without parsable date and time columns, the hit is timed at the moment of
                // reading.
                var at = DateTimeOffset.UtcNow;
                if (fields.TryGetValue("date", out var dateI) && fields.TryGetValue("time", out var timeI) &&
                    DateTimeOffset.TryParse(cells[dateI] + " " + cells[timeI], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                    at = parsed;
                hits.Add(new Hit(at, fields.TryGetValue("cs-uri-stem", out var u) ? cells[u] : string.Empty));
            }
            // Advances past the last newline, leaving any trailing partial line for the next
            // check.
            return offset + lastBreak + 1;
        }

        private static Dictionary<string, int>? ReadHeader(FileStream stream, long beforeOffset)
        {
            // A mid-file continuation read hasn't seen the #Fields line, so it's looked for from the top once per file.
            var prior = stream.Position;
            try
            {
                stream.Seek(0, SeekOrigin.Begin);
                // Only the bytes before the offset are searched, up to 8 KiB. With an offset of 0
                // nothing is read and null comes back; the main loop then picks the header up as
                // it reads.
                var buf = new byte[System.Math.Min(8192, System.Math.Max(0, beforeOffset))];
                var n = stream.Read(buf, 0, buf.Length);
                Dictionary<string, int>? found = null;
                foreach (var line in Encoding.UTF8.GetString(buf, 0, n).Split('\n'))
                    if (line.StartsWith("#Fields:", System.StringComparison.Ordinal)) found = ParseFields(line.TrimEnd('\r'));
                return found;
            }
            finally { stream.Seek(prior, SeekOrigin.Begin); }
        }

        internal static Dictionary<string, int> ParseFields(string line)
        {
            // Column names after the prefix, split on spaces. Each maps to its zero-based index in
            // data lines, and a repeated name keeps its last index.
            var names = line[("#Fields:".Length)..].Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            var map = new Dictionary<string, int>(System.StringComparer.Ordinal);
            for (int i = 0; i < names.Length; i++) map[names[i]] = i;
            return map;
        }

        internal sealed record Hit(DateTimeOffset At, string Uri);
    }
}
