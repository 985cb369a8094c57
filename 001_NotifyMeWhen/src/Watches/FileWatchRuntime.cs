using System.IO.Enumeration;
using NotifyMeWhen.Monitoring;


namespace NotifyMeWhen.Watches
{
    /// <summary>
    /// Arrivals and staleness. "New file" reports each file that appears and then stops growing.
    /// "Nothing new lately" is the one to use for quiet folders and overnight drops.
    /// </summary>
    public sealed class FileWatchRuntime : IWatchRuntime
    {
        /// <summary>
        /// Keeps one pass and one snapshot bounded on a huge folder. Files past this count are
        /// neither reported nor counted in the status.
        /// </summary>
        private const int MaxFiles = 50000;
        /// <summary>
        /// Measured from FirstSeen, not StableSince, so a file that keeps changing size still
        /// restarts this clock only when it first appears.
        /// </summary>
        private static readonly TimeSpan LockGiveUp = TimeSpan.FromHours(1);

        private readonly string _path, _mode;
        private readonly string[] _patterns;
        private readonly bool _subFolders;
        private readonly TimeSpan _settle;
        private readonly TimeSpan _staleAfter;
        private readonly bool _includeNames;

        /// <summary>
        /// Paths are compared without case, so the same file listed as "A.txt" and "a.txt" counts
        /// as one entry in both maps.
        /// </summary>
        private readonly Dictionary<string, (long Size, DateTime WriteUtc)> _known = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Pending> _pending = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raises on the first breached check and clears on the first non-breached one, so each
        /// silent spell sends one alert and one all-clear.
        /// </summary>
        private readonly AlertLatch _stale = new(1, 1);
        /// <summary>
        /// Set on the very first check and never reset, so an empty folder counts its silence from
        /// when watching began.
        /// </summary>
        private DateTimeOffset? _startedAt;
        private bool _baselined;
        /// <summary>
        /// Once the single file has been seen, its absence later is an error rather than "not made
        /// yet".
        /// </summary>
        private bool _fileSeen;


        private sealed class Pending
        {
            public long Size;
            public DateTime WriteUtc;
            public DateTimeOffset FirstSeen;
            public DateTimeOffset StableSince;
        }

        public FileWatchRuntime(WatchConfig config)
        {
            var s = new WatchSettings(config);
            _path = s.Str("Path", "");
            // Both ';' and ',' separate patterns. Something like " ; " leaves no entries, which
            // the next line turns back into "*".
            _patterns = s.Str("Pattern", "*").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (_patterns.Length == 0) _patterns = ["*"];
            _subFolders = s.Bool("SubFolders", false);
            _mode = s.Str("Mode", "A new file appears (after it finishes copying)");
            // With the default of 10 seconds, a file must show the same size and date on two
            // checks at least 10 seconds apart before it is reported.
            _settle = TimeSpan.FromSeconds(s.Int("SettleSeconds", 10));
            _staleAfter = TimeSpan.FromHours(s.Int("StaleHours", 24));
            _includeNames = s.Bool("IncludeNames", false);
        }

        public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            _startedAt ??= now;

            List<FileState> files;
            bool capped;
            try { (files, capped) = Snapshot(ct); }
            catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
            {
                return Task.FromResult(WatchCheckResult.Error($"Not found: {_path}"));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                return Task.FromResult(WatchCheckResult.Error($"Can't read {_path}: {WatchText.Clip(ex.Message, 200)}"));
            }

            // Capping is stated, because a partial count that reads as a full one hides the growth.
            var note = capped ? $" (only the first {MaxFiles:N0} files are watched)" : "";

            // Any Mode text other than this exact string runs the arrival check, including unknown
            // values.
            return Task.FromResult(_mode == "Nothing new has arrived for a while"
                ? CheckStale(ctx, now, files, note)
                : CheckArrivals(ctx, now, files, note));
        }


        private WatchCheckResult CheckArrivals(WatchContext ctx, DateTimeOffset now, List<FileState> files, string note)
        {
            // The first check only records what is already there, so adding a watch does not blast out
            // an email about the whole existing folder.
            if (!_baselined)
            {
                foreach (var f in files) _known[f.Path] = (f.Size, f.WriteUtc);
                _baselined = true;
                return WatchCheckResult.Ok($"Watching. {files.Count:N0} existing file(s) are not reported.{note}");
            }

            // Forget what has gone, so a file that is deleted and later recreated is reported again
            // rather than compared against its old size.
            var present = new HashSet<string>(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            // ToList copies the keys first, because removing from a dictionary while enumerating
            // its keys throws.
            foreach (var gone in _known.Keys.Where(k => !present.Contains(k)).ToList()) _known.Remove(gone);
            foreach (var gone in _pending.Keys.Where(k => !present.Contains(k)).ToList()) _pending.Remove(gone);

            var arrived = new List<FileState>();

            foreach (var f in files)
            {
                var known = _known.TryGetValue(f.Path, out var k);
                // An unchanged known file also drops any leftover pending entry, which stops a
                // change that reverted from being reported.
                if (known && k.Size == f.Size && k.WriteUtc == f.WriteUtc)
                {
                    _pending.Remove(f.Path);
                    continue;
                }

                // This mode reports each file once, when it appears. A file that is still there and gets
                // replaced keeps the same name, so it is not reported again here.
                if (known && _mode == "A new file appears (after it finishes copying)")
                {
                    _known[f.Path] = (f.Size, f.WriteUtc);
                    continue;
                }

                // A file still being copied changes size. Waiting until the size and date have not moved
                // for a while keeps a half-written file out of the alert.
                if (!_pending.TryGetValue(f.Path, out var p))
                {
                    // A new pending file always waits at least one more check, because StableSince
                    // is now and _settle is positive unless set to zero.
                    p = new Pending { Size = f.Size, WriteUtc = f.WriteUtc, FirstSeen = now, StableSince = now };
                    _pending[f.Path] = p;
                }
                else if (p.Size != f.Size || p.WriteUtc != f.WriteUtc)
                {
                    p.Size = f.Size;
                    p.WriteUtc = f.WriteUtc;
                    p.StableSince = now;
                }
                // A zero or negative SettleSeconds makes this always false, so files are reported
                // on the check that first sees them.
                if (now - p.StableSince < _settle) continue;

                // A file that never stops being open would be held forever. After an hour of trying,
                // report it and move on, because noticing it beats waiting silently.
                if (IsLockedForWriting(f.Path) && now - p.FirstSeen < LockGiveUp) continue;

                arrived.Add(f);
                _known[f.Path] = (f.Size, f.WriteUtc);
                _pending.Remove(f.Path);
            }

            // The status line never names files. Names appear only in the alert, and only with
            // IncludeNames.
            var status = $"{files.Count:N0} file(s); {_pending.Count} still being written.{note}";
            if (arrived.Count == 0) return WatchCheckResult.Ok(status);

            var what = _mode == "A new file appears (after it finishes copying)" ? "new file(s)" : "new or changed file(s)";
            var lines = new List<string> { "Folder: " + _path };
            if (_includeNames)
                lines.AddRange(WatchText.Capped(arrived.Select(f => Path.GetFileName(f.Path) + " (" + FormatSize(f.Size) + ")").ToList(), 10));

            return WatchCheckResult.Ok(status, [WatchText.Alert(ctx, $"{arrived.Count} {what} arrived", lines)]);
        }


        private WatchCheckResult CheckStale(WatchContext ctx, DateTimeOffset now, List<FileState> files, string note)
        {
            var newest = files.Count == 0 ? (DateTime?)null : files.Max(f => f.NewestUtc);
            // With no files, silence counts from _startedAt. With files, it counts from the newer
            // of write and creation time, so a file copied in with an old write date still counts
            // as new.
            var lastActivity = newest.HasValue ? new DateTimeOffset(newest.Value, TimeSpan.Zero) : _startedAt!.Value;
            var silentFor = now - lastActivity;
            var breached = silentFor > _staleAfter;
            var status = newest == null ? "No matching files" + note : $"Newest file is {WatchText.Duration(silentFor)} old" + note;

            switch (_stale.Update(breached))
            {
                case LatchChange.Raised:
                    var lines = new List<string> { "Folder: " + _path, "Limit: " + WatchText.Duration(_staleAfter) };
                    if (newest != null && _includeNames)
                    {
                        var f = files.OrderByDescending(x => x.NewestUtc).First();
                        lines.Add("Newest: " + Path.GetFileName(f.Path));
                    }
                    var what = newest == null ? $"no files at all for {WatchText.Duration(silentFor)}" : $"nothing new for {WatchText.Duration(silentFor)}";
                    return WatchCheckResult.Alert(status, [WatchText.Alert(ctx, what, lines)]);

                case LatchChange.Cleared:
                    return WatchCheckResult.Ok(status, [WatchText.Alert(ctx, "a new file arrived", ["Folder: " + _path])]);
            }
            // Between the raise and the clear, every check keeps reporting the alert state but
            // adds no new email.
            return _stale.Active ? WatchCheckResult.Alert(status) : WatchCheckResult.Ok(status);
        }


        // ------------------------------------------------------------------ snapshot

        /// <summary>
        /// Files under the watched folder, traversed in a single enumeration that stops at the cap, so a
        /// folder with hundreds of thousands of files is not listed in full before counting the first,
        /// which is what Directory.GetFiles would do. The transform copies out of the native entry as it
        /// is issued, which the enumeration's ref struct requires.
        /// </summary>
        private (List<FileState> Files, bool Capped) Snapshot(CancellationToken ct)
        {
            var files = new List<FileState>();

            // A watched Path is a folder. That is the normal case. A single file is accepted too.
            if (File.Exists(_path))
            {
                _fileSeen = true;
                files.Add(ToState(new FileInfo(_path)));
                return (files, false);
            }

            if (!Directory.Exists(_path))
            {
                // A file that has not been made yet, in a folder that exists, is not an error.
                if (!_fileSeen && Path.HasExtension(_path) && Path.GetDirectoryName(_path) is { Length: > 0 } folder
                    && Directory.Exists(folder))
                    return (files, false);

                throw new DirectoryNotFoundException(_path);
            }

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = _subFolders,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.None
            };

            var patterns = _patterns;
            var enumerable = new FileSystemEnumerable<FileState>(
                _path,
                static (ref FileSystemEntry e) =>
                {
                    var write = e.LastWriteTimeUtc.UtcDateTime;
                    var create = e.CreationTimeUtc.UtcDateTime;
                    // NewestUtc is the later of write and creation time, matching ToState, so
                    // snapshots of a folder and of a single file agree.
                    return new FileState(e.ToFullPath(), e.Length, write, write > create ? write : create);
                },
                options)
            {
                // The lambda captures patterns, so it cannot be static, unlike the transform and
                // the recurse predicate.
                ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory && FolderSizeRuntime.NameMatches(patterns, e.FileName),

                // Reparse points (symlinks and junctions) are not followed.
                ShouldRecursePredicate = static (ref FileSystemEntry e) => !e.Attributes.HasFlag(FileAttributes.ReparsePoint)
            };

            foreach (var file in enumerable)
            {
                ct.ThrowIfCancellationRequested();

                // The check comes before Add, so the list holds exactly MaxFiles entries and
                // "capped" means at least one more file exists.
                if (files.Count >= MaxFiles)
                    return (files, true);
                files.Add(file);
            }

            return (files, false);
        }

        private static FileState ToState(FileInfo f)
        {
            return new(f.FullName, f.Length, f.LastWriteTimeUtc, f.LastWriteTimeUtc > f.CreationTimeUtc ? f.LastWriteTimeUtc : f.CreationTimeUtc);
        }

        /// <summary>
        /// True while another process holds the file open for writing, which is usually the case while
        /// it is still arriving.
        /// </summary>
        private static bool IsLockedForWriting(string path)
        {
            try
            {
                // Asking for FileShare.Read fails with a sharing IOException while another handle
                // has write access, which is the signal used here.
                using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied says nothing about copying, so it is treated as not locked.
                // Otherwise such a file would wait out the full hour.
                return false;
            }
            catch (IOException)
            {
                // Any other IOException, including a file deleted between listing and opening, is
                // read as locked. It is then retried or dropped next check.
                return true;
            }
        }

        private sealed record FileState(string Path, long Size, DateTime WriteUtc, DateTime NewestUtc);

        public static string FormatSize(long bytes)
        {
            // Powers of 1024, one decimal place. For example, 1,610,612,736 bytes gives "1.5 GB",
            // and 1023 gives "1023 bytes".
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024d * 1024 * 1024):0.0} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / (1024d * 1024):0.0} MB";
            if (bytes >= 1024L) return $"{bytes / 1024d:0.0} KB";
            return $"{bytes} bytes";
        }
    }
}
