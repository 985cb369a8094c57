/*
 * Pulls one text value out of a watched file. Decode turns the read bytes into text, and then
 * Json, Text, Csv or Xml extracts the value from that text. Each extractor returns an Extracted
 * holding either a value, a null value with no message (nothing to read yet), or a null value with
 * an error message for the operator. ParseCsv and DetectSeparator do the work for Csv, and
 * ParseXmlPath validates the path that Xml then follows. The limits below bound the memory and
 * time a large or malformed file can cost.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace NotifyMeWhen.Watches;

public static class FileValueExtractor
{
    /// <summary>
    /// Rows past this count are silently dropped by ParseCsv.
    /// </summary>
    public const int MaxCsvRows = 1_000_000;
    /// <summary>
    /// Also used by ValidXmlName as the longest allowed element or attribute name.
    /// </summary>
    public const int MaxXmlDepth = 100;

    // runaway cells would eat memory invisibly - the whole-file reads are also bounded in time
    private const int MaxCellLength = 100_000;
    /// <summary>
    /// Both limits apply to Text's match loop and are checked after every match.
    /// </summary>
    private const int MaxMatches = 1_000_000;
    private static readonly TimeSpan MatchBudget = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Turns a file read into text. A truncated read is decoded as UTF-8 and its partial
    /// first line is dropped; UTF-16 files can't be read in part, so they return an error.
    /// </summary>
    public static string? Decode(FileReadResult file, out string text)
    {
        // Error paths still leave text defined as empty.
        text = string.Empty;
        var bytes = file.Content ?? [];

        // For a whole read, the StreamReader strips any UTF-8 or UTF-16 byte order mark and
        // decodes by it; with no mark present it falls back to UTF-8.
        if (!file.Truncated)
        {
            using var exactReader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            text = exactReader.ReadToEnd();
            return null;
        }

        // The encoding of a partial read comes from file.Bom, not from the bytes.
        var bom = file.Bom;
        if (bom == "utf16le" || bom == "utf16be")
        {
            return "UTF-16 files bigger than 5 MB can't be read in part. Save the file as UTF-8.";
        }

        // The bytes begin mid-file, so everything up to the first newline is dropped as a partial
        // line; for example "ue\n12\n" becomes "12\n". A character split at the cut can only land
        // on that dropped line. With no newline at all, the whole text is kept.
        text = Encoding.UTF8.GetString(bytes);
        var cut = text.IndexOf('\n');
        if (cut >= 0)
        {
            text = text[(cut + 1)..];
        }

        return null;
    }

    public static Extracted Json(string text, IReadOnlyList<PathSegment> segments)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            // ToText runs before the document is disposed. A path that isn't found gives a null
            // value with no error.
            return new(JsonPathReader.TryGet(document.RootElement, segments, out var element) ? JsonPathReader.ToText(element) : null);
        }
        catch (JsonException)
        {
            return new(null, "The file isn't valid JSON (a script may still be writing it).");
        }
    }

    public static Extracted Text(string text, Regex regex, bool last)
    {
        try
        {
            // Holds the latest match whose group 1 took part; when last is false, the first such
            // match ends the loop.
            Match? chosen = null;
            var timestamp = Stopwatch.GetTimestamp();
            var examined = 0;

            for (var match = regex.Match(text); match.Success; match = match.NextMatch())
            {
                if (match.Groups[1].Success)
                {
                    chosen = match;
                    if (!last)
                    {
                        break;
                    }
                }

                // Matches without group 1 still count here, so a pattern that matches often but
                // never captures is also cut off. Hitting either limit returns an error, never a
                // partial result.
                if (++examined > MaxMatches || Stopwatch.GetElapsedTime(timestamp) > MatchBudget)
                {
                    return new(null, "Searching the file took too long. Use a more specific pattern.");
                }
            }

            return new(chosen?.Groups[1].Value.Trim());
        }
        catch (RegexMatchTimeoutException)
        {
            return new(null, "Searching the file took too long. Use a simpler pattern.");
        }
    }

    public static Extracted Csv(string text, string? firstLine, bool truncated, bool hasHeader,
        string column, string rowSelect, int rowNumber)
    {
        // A truncated text starts mid-file, so the separator is judged from the separately passed
        // first line whenever one is given.
        var separator = DetectSeparator(firstLine ?? text);
        var parsed = ParseCsv(text, separator);

        List<string>? header = null;
        List<List<string>> rows;
        if (hasHeader)
        {
            if (truncated)
            {
                // Decode dropped the real header from a truncated text, so the header comes from
                // firstLine and every parsed row is data.
                header = ParseCsv(firstLine ?? string.Empty, separator).FirstOrDefault();
                if (header is null)
                {
                    return new(null, "The file is big and its first line (the column names) couldn't be read.");
                }

                rows = parsed;
            }
            else
            {
                if (parsed.Count == 0)
                {
                    return new(null, null); // an empty file is waiting, not broken
                }

                header = parsed[0];
                rows = parsed.Skip(1).ToList();
            }
        }
        else
        {
            rows = parsed;
        }

        int columnIndex;
        if (hasHeader)
        {
            // Header names are trimmed and compared ignoring case. If no name matches and the
            // column is a number, it is taken as a 1-based position: "3" gives index 2.
            columnIndex = header!.FindIndex(h => string.Equals(h.Trim(), column, StringComparison.OrdinalIgnoreCase));
            if (columnIndex < 0 && FileValueWatchType.IsColumnNumber(column))
            {
                columnIndex = int.Parse(column, CultureInfo.InvariantCulture) - 1;
            }
            if (columnIndex < 0)
            {
                return new(null, "There is no column '" + WatchText.Clip(column, 40) + "' in the header line.");
            }
        }
        else
        {
            if (!FileValueWatchType.IsColumnNumber(column))
            {
                return new(null, "Without a header line the column must be a number.");
            }
            columnIndex = int.Parse(column, CultureInfo.InvariantCulture) - 1;
        }

        // Checked after the column checks, so configuration mistakes are still reported on an
        // empty file.
        if (rows.Count == 0)
        {
            return new(null, null); // a fresh file can be empty for a moment
        }

        List<string>? row;
        switch (rowSelect)
        {
            // A truncated read holds only the tail, so the first row or a numbered row would be
            // the wrong row.
            case "First row" when truncated:
            case "Row number" when truncated:
                return new(null, "The file is bigger than 5 MB, so only its last row can be read. Choose 'Last row'.");
            case "First row":
                row = rows[0];
                break;
            case "Row number":
                // A row number past the end yields no value rather than an error.
                row = rowNumber - 1 < rows.Count ? rows[rowNumber - 1] : null;
                break;
            default: // last row - a CSV file is most often an append-only log
                row = rows[^1];
                break;
        }

        // A row shorter than the chosen column also yields no value.
        return new(row is not null && columnIndex < row.Count ? row[columnIndex].Trim() : null);
    }

    internal static char DetectSeparator(string text)
    {
        // Only the first line, up to 4096 characters, is counted, and separators inside quotes are
        // ignored; a line break inside quotes doesn't end the line.
        int commas = 0, semicolons = 0, tabs = 0;
        var inQuotes = false;
        foreach (var ch in text.Take(4096))
        {
            if (ch == '"') { inQuotes = !inQuotes; continue; }
            if (ch is '\n' or '\r') { if (inQuotes) continue; break; }
            if (inQuotes) continue;
            switch (ch)
            {
                case ',': commas++; break;
                case ';': semicolons++; break;
                case '\t': tabs++; break;
            }
        }

        // Ties go to the comma. "a;b;c,d" has 2 semicolons and 1 comma and gives ';'. Tabs must
        // outnumber both other separators, and a line with none of them gives ','.
        if (semicolons > commas && semicolons >= tabs)
        {
            return ';';
        }
        if (tabs > commas && tabs > semicolons)
        {
            return '\t';
        }
        return ',';
    }

    public static List<List<string>> ParseCsv(string text, char separator)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        // Closes the current cell into the row. A row that is a single empty cell is a blank line
        // and is dropped.
        void EndRow()
        {
            row.Add(cell.ToString());
            cell.Clear();
            if (row.Count != 1 || row[0].Length != 0) // a blank line isn't a record, but an empty cell is
            {
                rows.Add(row);
            }
            row = [];
        }

        var inQuotes = false;
        // Parsing stops once MaxCsvRows rows are collected.
        for (var i = 0; i < text.Length && rows.Count < MaxCsvRows; i++)
        {
            var ch = text[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // A doubled quote inside a quoted cell stands for one literal quote.
                    if (i + 1 < text.Length && text[i + 1] == '"') // an escaped quote
                    {
                        if (cell.Length < MaxCellLength) cell.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else if (cell.Length < MaxCellLength)
                {
                    cell.Append(ch);
                }
                continue;
            }

            // A quote opens quoting only at the start of a cell; elsewhere it is literal. Text
            // after a closing quote is appended, so "a"b reads as ab.
            if (ch == '"' && cell.Length == 0) { inQuotes = true; continue; }
            if (ch == separator) { row.Add(cell.ToString()); cell.Clear(); continue; }
            // CRLF counts as one break, and a lone CR is a break too.
            if (ch == '\r') { if (i + 1 < text.Length && text[i + 1] == '\n') i++; EndRow(); continue; }
            if (ch == '\n') { EndRow(); continue; }
            // Characters beyond MaxCellLength are dropped, so the cell is cut short instead of
            // growing.
            if (cell.Length < MaxCellLength) { cell.Append(ch); }
        }

        if (cell.Length > 0 || row.Count > 0)
        {
            // Closes a final line that has no line break after it.
            EndRow(); // a last line without the break a script writes at its end
        }

        return rows;
    }

    public static string? ParseXmlPath(string path, out List<string> elements, out string? attribute)
    {
        elements = [];
        attribute = null;

        const int MaxSegments = 12;
        var text = path.Trim();
        if (text.Length == 0)
        {
            return "Enter the path to the value, for example report/queue/depth";
        }
        if (text.Length > 200)
        {
            return "The path is too long.";
        }

        // Everything after the last @ is the attribute, and the slashes before it are trimmed:
        // "report/queue/@depth" gives elements report and queue and attribute depth.
        var at = text.LastIndexOf('@');
        if (at >= 0)
        {
            attribute = text[(at + 1)..];
            text = text[..at].TrimEnd('/');
            if (!ValidXmlName(attribute))
            {
                return "The attribute name after @ isn't valid.";
            }
        }

        // Empty segments, such as those from "//" or from a path that is only "@id", fail
        // ValidXmlName because they have zero length.
        elements = text.Split('/').ToList();
        if (elements.Count > MaxSegments)
        {
            return $"The path is too deep (up to {MaxSegments} steps).";
        }
        if (elements.Any(e => !ValidXmlName(e)))
        {
            return "Element names can only contain letters, digits and . _ - (separate them with /).";
        }

        return null;
    }

    /// <summary>
    /// Names are ASCII, start with a letter or underscore, and contain no colon, so namespace
    /// prefixes can't be written.
    /// </summary>
    private static bool ValidXmlName(string name) =>
        name.Length is > 0 and <= MaxXmlDepth && (char.IsAsciiLetter(name[0]) || name[0] == '_') &&
        name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    public static Extracted Xml(string text, string path)
    {
        // ParseXmlPath's specific message is replaced here by a general one.
        if (ParseXmlPath(path, out var elements, out var attribute) is not null)
        {
            return new(null, "The XML path isn't valid.");
        }

        // the reader refuses DTDs and external resources - a growing feed must never be
        // able to make the service fetch something (xxe) - and a bomb's size or its
        // element depth is cut off before it can grow into anything costly
        XDocument document;
        try
        {
            // A DOCTYPE or an oversized document makes the reader throw XmlException, which is
            // caught below.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 6_000_000,
            };
            // This first streaming pass checks nesting before XDocument builds a tree, which means
            // the text is parsed twice. Depth counts from 0 at the root.
            using (var probe = XmlReader.Create(new StringReader(text), settings))
            {
                while (probe.Read())
                {
                    if (probe.Depth > MaxXmlDepth)
                    {
                        return new(null, "The XML file is nested too deeply to read.");
                    }
                }
            }
            using var reader = XmlReader.Create(new StringReader(text), settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            return new(null, "The file isn't valid XML (a script may still be writing it).");
        }

        var element = document.Root;
        // Names are matched by local name only, so namespaces are ignored. A different root gives
        // no value rather than an error.
        if (element is null || !string.Equals(element.Name.LocalName, elements[0], StringComparison.Ordinal))
        {
            return new(null); // the root element hasn't been written yet
        }
        foreach (var name in elements.Skip(1))
        {
            // At each step the first child with that name is followed; later siblings with the
            // same name are not searched.
            element = element.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.Ordinal));
            if (element is null)
            {
                return new(null);
            }
        }

        if (attribute is not null)
        {
            // A missing attribute gives no value.
            return new(element.Attributes().FirstOrDefault(a => a.Name.LocalName == attribute)?.Value.Trim());
        }
        // Value joins the text of every descendant, not just the element's own text.
        return new(element.Value.Trim());
    }
}
