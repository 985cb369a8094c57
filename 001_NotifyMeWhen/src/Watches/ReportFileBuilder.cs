using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace NotifyMeWhen.Watches;

/// <summary>
/// A produced attachment — the bytes plus the name it carries over email and in the activity log.
/// </summary>
public sealed record ReportFile(string FileName, string Format, byte[] Content)
{
    public long Length => Content.Length;
}

/// <summary>
/// Turns the query result table into the report file. CSV is UTF-8 with a byte-order mark so Excel reads the
/// accents right; the Excel and PDF reports are built in memory.
/// </summary>
public static partial class ReportFileBuilder
{
    /// <summary>Rows on one sheet — the last row of the worksheet.</summary>
    public const int ExcelMaxRows = 1048575;

    /// <summary>What a PDF report will lay out — 10,000 rows is already far more than anyone reads.</summary>
    public const int PdfMaxRows = 10000;
    public const int PdfMaxColumns = 20;

    /// <summary>Excel's limit on one cell's text.</summary>
    private const int ExcelMaxCellText = 32767;

    /// <summary>Builds the attachment; throws <see cref="ReportCapException"/> when the data won't fit.</summary>
    public static ReportFile Build(DataTable table, string format, string fileName, string title,
        DateTimeOffset runAt, TimeZoneInfo zone, long maxBytes)
    {
        // The row and column caps are checked before anything is built, so an oversized result
        // costs no work.
        if (format == "Excel (.xlsx)" && table.Rows.Count > ExcelMaxRows)
            throw new ReportCapException($"The query returned {table.Rows.Count:N0} rows; an Excel sheet holds at most {ExcelMaxRows:N0}. Use CSV.");

        if (format == "PDF" && table.Rows.Count > PdfMaxRows)
            throw new ReportCapException($"The query returned {table.Rows.Count:N0} rows; a PDF report holds at most {PdfMaxRows:N0}. Use Excel or CSV.");

        if (format == "PDF" && table.Columns.Count > PdfMaxColumns)
            throw new ReportCapException($"The query returned {table.Columns.Count} columns; a PDF report holds at most {PdfMaxColumns}. Use Excel or CSV.");

        var content = format switch
        {
            "CSV" => Csv(table),
            "PDF" => Pdf(table, title, runAt, zone),
            _ => Excel(table, title),
        };

        // The byte limit can only be checked after building, since the size of the file isn't
        // known until then.
        if (content.Length > maxBytes)
            throw new ReportCapException($"The report file is {Size(content.Length)}, over the limit of {Size(maxBytes)} (File > Report Delivery Settings).");

        return new ReportFile(fileName, format, content);
    }

    /// <summary>A human size — bytes, then KB, then MB.</summary>
    public static string Size(long bytes) => bytes < 1024 * 1024
        ? (bytes < 1024 ? $"{bytes} bytes" : $"{bytes / 1024.0:0.#} KB")
        : $"{bytes / 1024.0 / 1024.0:0.#} MB";

    // ── Excel ────────────────────────────────────────────────────────────

    /// <summary>A formatted workbook — bold header on one sheet, typed cells, auto-filter, frozen header row.</summary>
    public static byte[] Excel(DataTable table, string title)
    {
        using var book = new XLWorkbook();
        var sheet = book.Worksheets.Add(SheetName(title));
        int cols = table.Columns.Count;

        for (int c = 0; c < cols; c++)
        {
            var header = sheet.Cell(1, c + 1);
            header.Value = table.Columns[c].ColumnName;
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.FromArgb(0xDD, 0xE6, 0xF0);
        }

        for (int r = 0; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            for (int c = 0; c < cols; c++)
            {
                var cell = sheet.Cell(r + 2, c + 1);
                SetCell(cell, row[c]);
            }
        }

        if (cols > 0)
        {
            // With no rows, Math.Max keeps the filter range on the header row, so it never becomes
            // an empty range.
            sheet.Range(1, 1, Math.Max(1, table.Rows.Count + 1), cols).SetAutoFilter();
            sheet.SheetView.FreezeRows(1);
            // The sample includes the header row: at most 300 rows, that is the header plus 299
            // data rows.
            int sampled = Math.Min(table.Rows.Count + 1, 300);   // width from the header plus the first rows
            foreach (var column in sheet.Columns(1, cols))
            {
                column.AdjustToContents(1, sampled);
                // Columns are held between 6 and 60 wide, so a long value can't make one column
                // fill the screen.
                column.Width = Math.Clamp(column.Width, 6, 60);
            }
        }

        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>One cell's value — dates and numbers stay numbers (the right type and a date format), booleans booleans.</summary>
    private static void SetCell(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null or DBNull:
                return;
            case string s:
                // Text past Excel's per-cell limit is cut off here rather than letting the save
                // fail.
                cell.Value = s.Length > ExcelMaxCellText ? s[..ExcelMaxCellText] : s;
                return;
            case bool b:
                cell.Value = b;
                return;
            case byte or sbyte or short or ushort or int or uint or long or float or double:
                cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return;
            case ulong u:
                cell.Value = (double)u;
                return;
            case decimal m:
                cell.Value = (double)m;
                return;
            case DateTime dt:
                cell.Value = dt;
                // A value at exactly midnight is shown as a plain date, the same rule Text applies
                // for CSV and PDF.
                cell.Style.NumberFormat.Format = dt.TimeOfDay == TimeSpan.Zero ? "yyyy-mm-dd" : "yyyy-mm-dd hh:mm:ss";
                return;
            case DateTimeOffset dto:
                // The clock time as recorded is kept and the offset is dropped, since an Excel
                // cell holds no offset.
                cell.Value = dto.DateTime;
                cell.Style.NumberFormat.Format = "yyyy-mm-dd hh:mm:ss";
                return;
            case DateOnly d:
                cell.Value = d.ToDateTime(TimeOnly.MinValue);
                cell.Style.NumberFormat.Format = "yyyy-mm-dd";
                return;
            case TimeSpan span:
                cell.Value = span;   // a duration is not an instant
                return;
            case TimeOnly t:
                cell.Value = t.ToTimeSpan();
                return;
            default:
                var text = Text(value);
                cell.Value = text.Length > ExcelMaxCellText ? text[..ExcelMaxCellText] : text;
                return;
        }
    }

    [GeneratedRegex(@"[\[\]:*?/\\]", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex SheetNameForbidden();

    /// <summary>A sheet name — Excel bans the characters []:*?/\ in it and caps it at 31.</summary>
    private static String SheetName(String title)
    {
        // Excel doesn't allow a sheet name that starts or ends with an apostrophe, so these are
        // trimmed along with spaces.
        string name = SheetNameForbidden().Replace(title ?? string.Empty, " ").Trim().Trim('\'');
        // The name is trimmed again after the cut so it can't end in a space.
        if (name.Length > 31) name = name[..31].Trim();
        // A blank or all-forbidden title falls back to "Report", because a sheet name can't be
        // empty.
        return name.Length == 0 ? "Report" : name;
    }

    // ── CSV ──────────────────────────────────────────────────────────────

    /// <summary>CSV text with a UTF-8 byte-order mark (so Excel shows the accents right) and CRLF line ends.</summary>
    public static byte[] Csv(DataTable table)
    {
        var sb = new StringBuilder();
        int cols = table.Columns.Count;

        for (int c = 0; c < cols; c++)
        {
            if (c > 0) sb.Append(',');
            sb.Append(CsvField(table.Columns[c].ColumnName, isText: true));
        }
        sb.Append("\r\n");

        foreach (DataRow row in table.Rows)
        {
            for (int c = 0; c < cols; c++)
            {
                if (c > 0) sb.Append(',');
                var value = row[c];
                sb.Append(CsvField(Text(value), isText: value is string));
            }
            sb.Append("\r\n");
        }

        // GetBytes never writes the byte-order mark itself, so the preamble is copied in front by
        // hand.
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        byte[] preamble = utf8.GetPreamble();
        byte[] data = utf8.GetBytes(sb.ToString());
        var output = new byte[preamble.Length + data.Length];
        preamble.CopyTo(output, 0);
        data.CopyTo(output, preamble.Length);
        return output;
    }

    /// <summary>
    /// One CSV field. A text cell that opens with = + - @ a tab or CR is written with an apostrophe in front — a
    /// spreadsheet would otherwise run it as a formula, and a value from a page someone recorded must not be able to
    /// land a live formula in the recipient's file (the classic CSV-formula injection).
    /// </summary>
    public static string CsvField(string value, bool isText)
    {
        // Only string cells are guarded. A negative number such as -5 is not text and keeps its
        // minus sign.
        if (isText && value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            value = "'" + value;
        // A field is quoted only when it holds a comma, quote or line break. Inner quotes are
        // doubled, so a"b becomes "a""b".
        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>A cell value as text — a date as ISO, a date-time in invariant form.</summary>
    public static string Text(object? value) => value switch
    {
        null or DBNull => string.Empty,
        string s => s,
        bool b => b ? "true" : "false",
        DateTime dt => dt.TimeOfDay == TimeSpan.Zero
            ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeSpan time => time.ToString("c", CultureInfo.InvariantCulture),
        byte[] bytes => bytes.Length > 1024 ? $"(binary, {bytes.Length:N0} bytes)" : $"0x{Convert.ToHexString(bytes)}",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    // ── PDF ──────────────────────────────────────────────────────────────

    /// <summary>Fonts resolved once — Windows fonts everywhere the service runs there are Windows fonts.</summary>
    private static readonly object FontGate = new();
    private static bool _fontsReady;

    private static void EnsureFonts()
    {
        lock (FontGate)
        {
            // Checked inside the lock so the font setting is made only once, even when reports
            // build at the same time.
            if (_fontsReady) return;
            // On Windows PdfSharp maps Arial and friends to the system fonts; elsewhere ReportFonts gives the system's
            // sans-serif font, and a host that has none fails here, loudly, on the first PDF report.
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                if (!OperatingSystem.IsWindows()) GlobalFontSettings.FontResolver = new ReportFonts();
            }
            _fontsReady = true;
        }
    }

    /// <summary>
    /// A grid report: a title and the run time on page 1, column headers repeated on every page, rows in a light alternate
    /// shade, a page number at the bottom. A4 portrait — Letter in the US — widening to landscape past six columns.
    /// </summary>
    public static byte[] Pdf(DataTable table, string title, DateTimeOffset runAt, TimeZoneInfo zone)
    {
        EnsureFonts();

        // At least one column, so an empty result still gets a page layout and the landscape test
        // has a number to work with.
        int cols = Math.Max(1, table.Columns.Count);
        bool wide = cols > 6;
        bool metric = RegionInfo.CurrentRegion.IsMetric;
        var pageWidth = XUnit.FromPoint(metric ? 595 : 612);
        var pageHeight = XUnit.FromPoint(metric ? 842 : 792);
        // Swapping width and height turns the page to landscape. Past six columns the extra width
        // matters more than the height.
        if (wide) (pageWidth, pageHeight) = (pageHeight, pageWidth);

        const double margin = 36;
        var titleFont = new XFont("Arial", 14, XFontStyleEx.Bold);
        var subFont = new XFont("Arial", 8);
        var headFont = new XFont("Arial", 7.5, XFontStyleEx.Bold);
        var cellFont = new XFont("Arial", 7.5);
        var shadePen = new XSolidBrush(XColor.FromArgb(245, 245, 245));
        var headBrush = new XSolidBrush(XColor.FromArgb(0xDD, 0xE6, 0xF0));

        double usable = pageWidth.Point - 2 * margin;
        double[] widths = ColumnWidths(table, usable);
        // The 40 is the title and run line that only page 1 carries (y advances by 20 twice), 14
        // is the header band and 16 leaves room for the page number. Each row is 12 points tall.
        int rowsPerFirstPage = (int)Math.Floor((pageHeight.Point - 2 * margin - 40 - 14 - 16) / 12.0);
        int rowsPerPage = (int)Math.Floor((pageHeight.Point - 2 * margin - 14 - 16) / 12.0);

        int rows = table.Rows.Count;
        // Page count example for A4 portrait: the first page holds floor((842 - 72 - 40 - 14 - 16)
        // / 12) = 58 rows and later pages floor((842 - 72 - 14 - 16) / 12) = 61. So 100 rows take
        // 1 + ceil(42 / 61) = 2 pages. This count must match the row budgets in the drawing loop,
        // or the "Page x of y" footer is wrong.
        int pageCount = rows <= rowsPerFirstPage ? 1 : 1 + (int)Math.Ceiling((rows - rowsPerFirstPage) / (double)rowsPerPage);
        using var document = new PdfDocument();
        document.Info.Title = title;
        document.Info.Creator = "NotifyMeWhen";
        // The run time is shown in the schedule's zone, not the server's.
        var stamp = TimeZoneInfo.ConvertTime(runAt, zone);

        int rowIndex = 0;
        for (int p = 0; p < pageCount; p++)
        {
            var page = document.AddPage();
            page.Width = pageWidth;
            page.Height = pageHeight;
            // Each page's graphics are disposed at the end of its iteration, before the next page
            // is added.
            using var gfx = XGraphics.FromPdfPage(page);

            double y = margin;
            if (p == 0)
            {
                gfx.DrawString(Fit(gfx, title, titleFont, usable), titleFont, XBrushes.Black,
                    new XRect(margin, y, usable, 18), XStringFormats.TopLeft);
                y += 20;
                gfx.DrawString($"Run {stamp:yyyy-MM-dd HH:mm} - {rows:N0} row(s)", subFont, XBrushes.DimGray,
                    new XRect(margin, y, usable, 12), XStringFormats.TopLeft);
                y += 20;
            }

            gfx.DrawRectangle(headBrush, margin, y, usable, 14);
            double x = margin;
            for (int c = 0; c < table.Columns.Count; c++)
            {
                var header = Fit(gfx, table.Columns[c].ColumnName, headFont, widths[c] - 4);
                gfx.DrawString(header, headFont, XBrushes.Black,
                    new XRect(x + 2, y + 2, widths[c] - 4, 12), XStringFormats.TopLeft);
                x += widths[c];
            }
            y += 14;

            int take = p == 0 ? rowsPerFirstPage : rowsPerPage;
            for (int i = 0; i < take && rowIndex < rows; i++, rowIndex++)
            {
                // The rowIndex keeps counting across pages, so the alternate shading continues
                // unbroken from one page to the next.
                if (rowIndex % 2 == 1) gfx.DrawRectangle(shadePen, margin, y, usable, 12);
                x = margin;
                var row = table.Rows[rowIndex];
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    // Line breaks become spaces because each row is drawn on a single 12-point
                    // line.
                    var cell = Fit(gfx, Text(row[c]).Replace('\r', ' ').Replace('\n', ' '), cellFont, widths[c] - 4);
                    gfx.DrawString(cell, cellFont, XBrushes.Black,
                        new XRect(x + 2, y + 2, widths[c] - 4, 10), XStringFormats.TopLeft);
                    x += widths[c];
                }
                y += 12;
            }

            gfx.DrawString($"Page {p + 1} of {pageCount}", subFont, XBrushes.DimGray,
                new XRect(margin, pageHeight.Point - margin + 8, usable, 12), XStringFormats.TopCenter);
        }

        using var stream = new MemoryStream();
        // The stream is left open so ToArray can still read it after Save.
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    /// <summary>Column widths in points, summing to <paramref name="usable"/> — text width decides, with a floor.</summary>
    private static double[] ColumnWidths(DataTable table, double usable)
    {
        int cols = table.Columns.Count;
        // With no columns, one column spanning the page is returned. This matches the Math.Max(1,
        // ...) in Pdf, so the header band still draws.
        if (cols == 0) return [usable];
        var weights = new double[cols];
        for (int c = 0; c < cols; c++)
        {
            int wanted = table.Columns[c].ColumnName.Length;
            // Only the first 200 rows are measured, so a 10,000-row report doesn't format every
            // cell twice.
            for (int r = 0; r < Math.Min(200, table.Rows.Count); r++)
                wanted = Math.Max(wanted, Math.Min(40, Text(table.Rows[r][c]).Length));
            // The floor of 4 keeps one-letter columns readable, and the cap of 40 stops one long
            // text column from squeezing the rest.
            weights[c] = Math.Clamp(wanted, 4, 40);
        }
        double total = weights.Sum();
        // The weights are scaled so the widths add up to exactly the usable width. For example,
        // weights 10 and 30 on A4 portrait (595 - 72 = 523 points) give 130.75 and 392.25.
        return weights.Select(w => usable * w / total).ToArray();
    }

    /// <summary>The text cut to fit the width, with an ellipsis — long values never run off the page.</summary>
    private static string Fit(XGraphics gfx, string text, XFont font, double width)
    {
        if (string.IsNullOrEmpty(text) || width <= 0) return string.Empty;
        if (text.Length > 300) text = text[..300];   // MeasureString on a megabyte value would be slow for nothing
        if (gfx.MeasureString(text, font).Width <= width) return text;
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            // Mid rounds up so that when hi is lo + 1 the loop still moves. With rounding down, lo
            // = mid would leave lo unchanged and the loop would never end.
            int mid = (lo + hi + 1) / 2;
            if (gfx.MeasureString(text[..mid] + "...", font).Width <= width) lo = mid;
            else hi = mid - 1;
        }
        // Zero here means that even one character plus the ellipsis is wider than the column, so
        // the cell stays blank rather than showing a bare "...".
        return lo == 0 ? string.Empty : text[..lo] + "...";
    }

    // ── file name patterns ───────────────────────────────────────────────

    /// <summary>The tokens a file name may carry between the braces: {name}, {date} and {time}, each with an optional custom format.</summary>
    [GeneratedRegex(@"\{(name|date|time)(?::([^{}]{1,40}))?\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex TokenPattern();

    /// <summary>Every brace pair in the pattern, known token or not — the ones that aren't known reject the pattern.</summary>
    [GeneratedRegex(@"\{[^{}]*\}", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex AnyToken();

    /// <summary>The check a pattern is held to when it is saved — null when fine, otherwise why it can't be used.</summary>
    public static string? CheckFileNamePattern(string? pattern)
    {
        string p = pattern ?? string.Empty;
        // An empty pattern passes, because FileName replaces it with "{name}_{date}".
        if (p.Length == 0) return null;   // empty falls back to the default name
        if (p.Length > 120) return "The file name pattern is too long.";

        foreach (Match brace in AnyToken().Matches(p))
        {
            var token = TokenPattern().Match(brace.Value);
            // The whole brace pair must be the token. A partial match such as "{date:a{b}" or
            // extra text inside the braces is rejected, not half-resolved.
            if (!token.Success || token.Length != brace.Length)
                return $"Unknown token {brace.Value} in the file name. Use {{name}}, {{date}}, {{date:yyyy-MM}} or {{time}}.";
            if (token.Groups[2].Success)   // a format must be one .NET accepts — nothing throws at send time
            {
                // The current time only serves to try the format. A format .NET refuses is caught
                // here at save time instead of at send time.
                try { DateTime.Now.ToString(token.Groups[2].Value, CultureInfo.InvariantCulture); }
                catch (FormatException) { return $"The date format in {brace.Value} isn't valid."; }
            }
        }

        // What's left after the tokens come out is the fixed part of the name — holding it to the path characters keeps a
        // pattern from writing outside the folder or failing at send time (a # or % in a path breaks URL-fed mail clients).
        if (AnyToken().Replace(p, string.Empty).IndexOfAny(MailIllegal) >= 0)
            return "The file name can't contain / \\ : * ? \" < > | # or %.";
        return null;
    }

    private static readonly char[] MailIllegal = ['/', '\\', ':', '*', '?', '"', '<', '>', '|', '#', '%'];

    /// <summary>
    /// The file name to put an attachment under — the schedule's pattern with its tokens resolved, the result cleaned of
    /// the characters some mail clients refuse in an attachment name, the extension added by the format. Blank patterns
    /// and anything odd fall back to the previous names ("{name}_{date}").
    /// </summary>
    public static string FileName(string? pattern, string reportName, string format, DateTimeOffset runAt, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(runAt, zone).DateTime;
        // Surrounding spaces are trimmed before the tokens are resolved.
        var p = string.IsNullOrWhiteSpace(pattern) ? "{name}_{date}" : pattern.Trim();
        string named;
        try
        {
            named = TokenPattern().Replace(p, m =>
            {
                string kind = m.Groups[1].Value.ToLowerInvariant();
                string? format = m.Groups[2].Success ? m.Groups[2].Value : null;
                try
                {
                    return kind switch
                    {
                        "name" => reportName,
                        "time" => local.ToString(format ?? "HHmm", CultureInfo.InvariantCulture),
                        _ => local.ToString(format ?? "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    };
                }
                catch (FormatException) { return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
            });
        }
        catch (RegexMatchTimeoutException) { named = reportName; }

        // Characters the file system forbids and characters mail clients forbid are combined into
        // one set.
        var invalid = Path.GetInvalidFileNameChars().Concat(MailIllegal).ToHashSet();
        // Each forbidden or control character becomes an underscore, so the name keeps its length
        // and shape.
        string cleaned = new([.. named.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c)]);
        // Leading and trailing dots are removed so the name can't hide the extension or end in a
        // dot.
        cleaned = cleaned.Trim().Trim('.');
        // The 100-character cap applies before the extension is added.
        if (cleaned.Length > 100) cleaned = cleaned[..100].Trim();
        // If nothing is left after cleaning, the name falls back to "Report".
        if (cleaned.Length == 0) cleaned = "Report";
        return cleaned + ReportFormats.Extension(format);
    }
}
