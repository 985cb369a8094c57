/*
 * Defines a watch that reads one value from a file a script writes and alerts when the value
 * passes a limit, equals or stops equalling a text, or changes. FileValueWatchType describes the
 * form and checks the format-specific location before any runtime exists. It also reads the file,
 * keeping only the last 5 MB plus the byte-order mark and first line when the file is larger. On
 * each check FileValueRuntime reads and decodes the file and hands it to FileValueExtractor for
 * the chosen format. It then compares the result with the previous value kept in the watch state
 * or, through an AlertLatch, with the limit.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>A value found in a file, or why none could be read. Neither set: the file has no value yet.</summary>
public sealed record Extracted(string? Value, string? Error = null);

/// <summary>
/// The bytes of a file: all of them, or its last <see cref="FileValueWatchType.MaxBytes"/> when
/// <paramref name="Truncated"/>; then <paramref name="Bom"/> names the byte-order mark at the file's
/// start (utf8, utf16le, utf16be) and <paramref name="FirstLine"/> is its first line.
/// </summary>
public sealed record FileReadResult(byte[]? Content, bool Truncated, string? Bom = null, string? FirstLine = null);

/// <summary>
/// A number or word that a script writes into a file (JSON, XML, CSV or plain text), compared with
/// a limit. The reading lives in <see cref="FileValueExtractor"/>.
/// </summary>
public sealed class FileValueWatchType : IWatchType
{
    /// <summary>
    /// This is 5,242,880 bytes; Read takes only the end of any larger file.
    /// </summary>
    public const int MaxBytes = 5 * 1024 * 1024;

    public const string Json = "JSON", Text = "Text (regular expression)", Csv = "CSV", Xml = "XML";
    public static readonly string[] Formats = [Json, Text, Csv, Xml];
    /// <summary>
    /// Extract uses Rows[0] as the default row and Matches[1] as "last match", so the order of
    /// these arrays matters.
    /// </summary>
    public static readonly string[] Rows = ["Last row", "First row", "Row number"];
    public static readonly string[] Matches = ["First match", "Last match"];
    public const string Above = "is above", Below = "is below", EqualTo = "equals", NotEqualTo = "does not equal", Changes = "changes";
    public static readonly string[] Rules = [Above, Below, EqualTo, NotEqualTo, Changes];

    public string Type => "filevalue";

    public WatchTypeInfo GetInfo() => new(Type, "Value in a file",
        "Email when a value that a script writes into a file (JSON, XML, CSV or text) passes a limit or changes.",
        300, WatchTypeInfo.MinimumIntervalSeconds,
        [
            new("Path", "File", "Path", "", Hint: @"Full path, e.g. C:\Exports\status.json", Required: true),
            new("Format", "The file is", "Choice", Json, [.. Formats]),
            new("Where", "Where the value is", "Text", "", Required: true,
                Hint: "JSON: status.queues[0].depth   XML: report/queue/depth or report/queue/@depth   CSV: the column name or number   Text: an expression with one (group), e.g. Pending: (\\d+)"),
            new("Match", "Text: which match", "Choice", Matches[0], [.. Matches]),
            new("HasHeader", "CSV: the first line holds the column names", "Bool", "true"),
            new("Row", "CSV: which row", "Choice", Rows[0], [.. Rows]),
            new("RowNumber", "CSV: row number", "Number", "1", Min: 1, Max: MaxCsvRowNumber),
            new("Rule", "Email me when the value", "Choice", Above, [.. Rules]),
            new("Limit", "Limit", "Text", "", Hint: "A number for above/below; any text for equals. Not used for 'changes'."),
        ],
        "Files up to 5 MB are read whole; of a bigger file only the end is read (the last CSV row or the last text match).");

    private const int MaxCsvRowNumber = FileValueExtractor.MaxCsvRows;

    /// <summary>A 1-based column number, as typed instead of a column name.</summary>
    public static bool IsColumnNumber(string column) =>
        int.TryParse(column, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 1;

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        if (!Path.IsPathFullyQualified(s.Str("Path"))) return @"File must be a full path, like C:\Exports\status.json.";
        var where = s.Str("Where");
        // The cases follow the order of Formats. When a case's when clause is false, no other case
        // matches, so the location is accepted.
        switch (s.ChoiceIndex("Format", Formats))
        {
            case 0 when JsonPathReader.Parse(where, out _) is { } jsonError: return jsonError;
            case 1:
                // GetGroupNumbers always includes group 0, the whole match, so fewer than two
                // means there is no capturing group. For example, "Pending: \d+" is refused and
                // "Pending: (\d+)" passes.
                try { if (new Regex(where, RegexOptions.None, TimeSpan.FromSeconds(1)).GetGroupNumbers().Length < 2) return "The expression needs one (group) around the value."; }
                catch (ArgumentException ex) { return "That isn't a valid regular expression: " + ex.Message; }
                break;
            case 2 when where.Length == 0: return "Enter the column name or number.";
            case 3 when FileValueExtractor.ParseXmlPath(where, out _, out _) is { } xmlError: return xmlError;
            // A negative index is treated here as no valid format chosen.
            case < 0: return "Choose what kind of file it is.";
        }
        var rule = s.Str("Rule", Above);
        if (Array.IndexOf(Rules, rule) < 0) return "Choose when to be emailed.";
        // Only the numeric rules need a limit that parses with invariant culture, so "2.5" passes
        // and "2,5" does not. The equals rules accept any text, even an empty one.
        if (rule is Above or Below && !double.TryParse(s.Str("Limit"), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return "The limit must be a number, like 100 or 2.5.";
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new FileValueRuntime(config);

    /// <summary>The whole file, or only its end when it is bigger than <see cref="MaxBytes"/>.</summary>
    public static FileReadResult Read(string path)
    {
        // Sharing read, write and delete lets the script keep writing to the file, or replace it,
        // while it is open here.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The cast stays in int range because Length is at most MaxBytes on this path.
        if (stream.Length <= MaxBytes) return new(ReadExactly(stream, (int)stream.Length), false);

        // The head is needed only for files larger than MaxBytes, where the tail read below would
        // lose the byte-order mark and a CSV header line. A first line longer than 4096 bytes is
        // cut at that point.
        var head = ReadExactly(stream, 4096);
        var bom = head switch
        {
            [0xEF, 0xBB, 0xBF, ..] => "utf8",
            [0xFF, 0xFE, ..] => "utf16le",
            [0xFE, 0xFF, ..] => "utf16be",
            _ => null,
        };
        var firstLine = Encoding.UTF8.GetString(head).TrimStart('\uFEFF').Split('\n')[0].TrimEnd('\r');
        // Reading starts MaxBytes before the end: for a file of 8,388,608 bytes it starts at byte
        // 3,145,728, so the tail can begin partway through a line.
        stream.Seek(-MaxBytes, SeekOrigin.End);
        return new(ReadExactly(stream, MaxBytes), true, bom, firstLine);
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        var read = 0;
        // Stream.Read may return fewer bytes than asked for, so the read loops. A zero read means
        // the data ended early, for example because the file shrank after Length was taken, and
        // the shorter buffer is then returned.
        while (read < count) { var got = stream.Read(buffer, read, count - read); if (got == 0) break; read += got; }
        return read == count ? buffer : buffer[..read];
    }
}

/// <summary>Reads the value from the file at each check and compares it with the limit or the previous value.</summary>
public sealed class FileValueRuntime : IWatchRuntime
{
    /// <summary>
    /// State key for the last value seen; only the "changes" rule uses it.
    /// </summary>
    private const string LastKey = "fileValue";
    /// <summary>
    /// The settings are kept so that Extract can read the format-specific ones (Match, HasHeader,
    /// Row, RowNumber) on each check.
    /// </summary>
    private readonly WatchSettings _s;
    private readonly string _path, _format, _where, _rule, _limit;
    private readonly AlertLatch _latch = new(1, 1);

    public FileValueRuntime(WatchConfig config)
    {
        _s = new WatchSettings(config);
        _path = _s.Str("Path");
        _format = _s.Str("Format", FileValueWatchType.Json);
        _where = _s.Str("Where");
        _rule = _s.Str("Rule", FileValueWatchType.Above);
        _limit = _s.Str("Limit");
    }

    public Task<WatchCheckResult> CheckAsync(WatchContext context, DateTimeOffset now, CancellationToken ct)
    {
        if (!File.Exists(_path)) return Task.FromResult(WatchCheckResult.Error("Not found: " + _path));
        FileReadResult file;
        // A file that is removed or locked after the Exists test shows up here as an IOException
        // and becomes an error result, just like a denied read.
        try { file = FileValueWatchType.Read(_path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return Task.FromResult(WatchCheckResult.Error("Can't read " + _path + ": " + WatchText.Clip(e.Message, 160))); }
        // Decode gives either the text or an error message, and an error message ends the check.
        if (FileValueExtractor.Decode(file, out var text) is { } decodeError) return Task.FromResult(WatchCheckResult.Error(decodeError));

        var found = Extract(text, file);
        if (found.Error is not null) return Task.FromResult(WatchCheckResult.Error(found.Error));
        // Neither a value nor an error means the file has no value yet. That counts as a pass and
        // leaves the latch untouched.
        if (found.Value is null) return Task.FromResult(WatchCheckResult.Ok("No value in the file yet."));

        var value = found.Value;
        var detail = "Value: " + WatchText.Clip(value, 120);
        bool holds;
        if (_rule == FileValueWatchType.Changes)
        {
            // The new value is stored before the comparison, so each change alerts once: the
            // readings A, B, B give Ok, alert, Ok. The first reading only records a starting
            // value. The comparison is exact and case-sensitive, and this rule bypasses the latch.
            var before = context.State.Get(LastKey);
            context.State.Set(LastKey, value);
            if (before is null || before == value) return Task.FromResult(WatchCheckResult.Ok(detail));
            return Task.FromResult(WatchCheckResult.Alert(detail,
                [WatchText.Alert(context, "the value in " + Path.GetFileName(_path) + " changed", ["Was: " + WatchText.Clip(before, 120), "Now: " + WatchText.Clip(value, 120)])]));
        }
        if (_rule is FileValueWatchType.Above or FileValueWatchType.Below)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return Task.FromResult(WatchCheckResult.Error($"The value '{WatchText.Clip(value, 60)}' isn't a number."));
            // double.Parse relies on Validate having accepted the limit as a number; the file's
            // value, by contrast, is tested above and reported if it isn't one.
            var limit = double.Parse(_limit, NumberStyles.Float, CultureInfo.InvariantCulture);
            holds = _rule == FileValueWatchType.Above ? number > limit : number < limit;
        }
        else
        {
            // The equality test ignores case and is flipped for "does not equal". With the limit
            // "ok", the value "OK" holds for "equals" and does not hold for "does not equal".
            holds = string.Equals(value, _limit, StringComparison.OrdinalIgnoreCase) == (_rule == FileValueWatchType.EqualTo);
        }

        switch (_latch.Update(holds))
        {
            case LatchChange.Raised:
                // The subject reads, for example, "the value in status.json is above 100"; TrimEnd
                // drops the trailing space when the limit is empty.
                return Task.FromResult(WatchCheckResult.Alert(detail,
                    [WatchText.Alert(context, $"the value in {Path.GetFileName(_path)} {_rule} {_limit}".TrimEnd(), [detail])]));
            case LatchChange.Cleared:
                return Task.FromResult(WatchCheckResult.Ok(detail, [WatchText.Alert(context, $"the value in {Path.GetFileName(_path)} is back within the limit", [detail])]));
        }
        return Task.FromResult(_latch.Active ? WatchCheckResult.Alert(detail) : WatchCheckResult.Ok(detail));
    }

    private Extracted Extract(string text, FileReadResult file)
    {
        switch (_format)
        {
            case FileValueWatchType.Text:
                // The regex is rebuilt on every check with a one-second match timeout; Multiline
                // lets ^ and $ match at each line of the file.
                var regex = new Regex(_where, RegexOptions.CultureInvariant | RegexOptions.Multiline, TimeSpan.FromSeconds(1));
                // Matches[1] is "Last match"; any other stored choice takes the first match.
                return FileValueExtractor.Text(text, regex, _s.Str("Match") == FileValueWatchType.Matches[1]);
            case FileValueWatchType.Csv:
                // FirstLine and Truncated let the extractor find the header even when only the
                // tail of the file was read; a RowNumber below 1 is raised to 1.
                return FileValueExtractor.Csv(text, file.FirstLine, file.Truncated, _s.Bool("HasHeader", true), _where,
                    _s.Str("Row", FileValueWatchType.Rows[0]), Math.Max(1, _s.Int("RowNumber", 1)));
            case FileValueWatchType.Xml:
                // A tail cut from a larger file can't be parsed as a whole document, so XML and
                // JSON both refuse a truncated read.
                return file.Truncated ? new(null, "The XML file is bigger than 5 MB, which is more than this watch reads.") : FileValueExtractor.Xml(text, _where);
            // This branch handles JSON and also any Format text it doesn't recognize.
            default:
                if (file.Truncated) return new(null, "The JSON file is bigger than 5 MB, which is more than this watch reads.");
                // The parse error is ignored here, relying on Validate to have rejected a bad
                // path; only the segments are used.
                JsonPathReader.Parse(_where, out var segments);
                return FileValueExtractor.Json(text, segments);
        }
    }
}
