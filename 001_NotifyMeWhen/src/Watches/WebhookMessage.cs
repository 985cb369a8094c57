using System.Data;
using System.Text;
using System.Text.Json.Nodes;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// A brief, human-readable watch notification rendered as a Teams Adaptive Card or a Slack Block Kit
/// message - the description, a few key facts, then the matching row (or rows) from the watched result.
/// </summary>
/// <remarks>
/// Tables are grid-shaped in both renderers: Slack gets a fenced code block with space-padded
/// columns, Teams gets a real `Table` element. Rows and columns beyond the inline limits are
/// left out of this message, and the notes say so.
/// </remarks>
/// <param name="Title">Bold headline - the watch name, or "A record in &lt;watch&gt; matched" for default values.</param>
/// <param name="Subtitle">Optional one-liner directly under the headline - the query summary.</param>
/// <param name="Preview">Optional leading rows worth showing inline (capped at MaxRows) - the matched rows.</param>
/// <param name="Notes">Optional "full details are attached" line, and "Showing x of y rows / columns" notes.</param>
public sealed record WebhookMessage(string Title, string? Subtitle = null, DataTable? Preview = null, IReadOnlyList<string>? Notes = null)
{
    /// <summary>Maximum sample rows shown - halved until the payload fits the webhook byte cap.</summary>
    public const int MaxRows = 10;

    /// <summary>Maximum sample columns shown inline - the rest are in the attachment, and usually noise in a chat card anyway.</summary>
    public const int MaxColumns = 8;

    /// <summary>Maximum characters per table cell - long text is clipped with "...".</summary>
    public const int MaxCellText = 60;

    /// <summary>Hard ceiling on payload size - kept safely under Teams' 28 KB Adaptive Card limit and Slack's 40 KB cap, with headroom for the envelope.</summary>
    public const int MaxBytes = 24_000;

    /// <summary>Maximum key facts shown.</summary>
    public const int MaxFacts = 6;

    /// <summary>Maximum characters shown per fact value.</summary>
    public const int MaxFactText = 900;

    /// <summary>Optional key/value facts, shown under the headline before the row tables.</summary>
    public IReadOnlyList<KeyValuePair<string, string>>? Facts { get; init; }

    /// <summary>
    /// Renders the message as Teams Adaptive Card / Incoming Webhook JSON or Slack Block Kit JSON - one
    /// node-based document so every piece of event data is escaped by the JSON serializer.
    /// </summary>
    public string ToJson(WebhookKind kind)
    {
        // A null Preview or an empty table starts at zero rows. Otherwise the start is the smaller
        // of MaxRows and the real row count.
        var rows = Math.Min(MaxRows, Preview?.Rows.Count ?? 0);

        while (true)
        {
            var json = kind == WebhookKind.Slack ? Slack(rows) : Teams(rows);

            // A payload that is still too big with zero rows is returned anyway, so the loop
            // always ends. With ten rows the attempts go 10, 5, 2, 1, 0, and each one re-renders
            // the whole message.
            if (Encoding.UTF8.GetByteCount(json) <= MaxBytes || rows == 0)
                return json;

            // Too big - halve the rows and try again. Never truncate the JSON itself.
            rows /= 2;
        }
    }


    // --- Shared rendering pieces --------------------------------------------------------------------

    private List<string> AllNotes(int shownRows)
    {
        var notes = new List<string>();

        if (Preview is not null)
        {
            // AllNotes is called again on each attempt, so the "Showing the first x" note always
            // matches the row count that was actually rendered. For example, "Showing the first 5
            // of 1,234 rows."
            if (Preview.Rows.Count > shownRows)
                notes.Add($"Showing the first {shownRows} of {Preview.Rows.Count:N0} rows.");

            if (Preview.Columns.Count > MaxColumns)
                notes.Add($"Showing {MaxColumns} of {Preview.Columns.Count} columns.");
        }

        if (Notes is not null)
            notes.AddRange(Notes.Where(n => !string.IsNullOrWhiteSpace(n)));

        return notes;
    }

    /// <summary>A display string for one grid cell, clipped to MaxCellText.</summary>
    private static string Cell(object? value)
    {
        // Strings skip ReportFileBuilder.Text. Carriage returns and newlines become spaces so one
        // cell stays on one grid line. Clipped text is at most 63 characters, 60 plus "...".
        var text = (value as string ?? ReportFileBuilder.Text(value)).Replace('\r', ' ').Replace('\n', ' ');

        return text.Length <= MaxCellText ? text : text[..MaxCellText] + "...";
    }


    // --- Teams Adaptive Card ------------------------------------------------------------------------

    private string Teams(int shownRows)
    {
        var body = new JsonArray(TextBlock(Clip(Title, 200), bolder: true, size: "Medium"));

        if (!string.IsNullOrWhiteSpace(Subtitle))
            body.Add(TextBlock(Clip(Subtitle!, 400), subtle: true));

        // ShownFacts drops facts whose key and value are both blank before it takes six, so blank
        // entries never use up a slot. Keys are clipped to 60 characters and values to 900.
        var facts = ShownFacts();

        if (facts.Count > 0)
        {
            var factSet = new JsonArray();

            foreach (var fact in facts)
                factSet.Add(new JsonObject { ["title"] = fact.Key, ["value"] = fact.Value });

            body.Add(new JsonObject { ["type"] = "FactSet", ["facts"] = factSet });
        }

        // Only the first MaxColumns columns are rendered, in table order. AllNotes reports the
        // rest.
        var columns = Math.Min(MaxColumns, Preview?.Columns.Count ?? 0);

        // The table is left out when no rows fit or there are no columns. The notes below still
        // report how many rows the table holds.
        if (Preview is not null && shownRows > 0 && columns > 0)
        {
            var columnDefs = new JsonArray();

            for (var i = 0; i < columns; i++)
                columnDefs.Add(new JsonObject { ["width"] = 1 });

            // The header row is built from raw column names. TeamsRow passes each cell through
            // Cell, so the names are clipped like the data.
            var rowsJson = new JsonArray(TeamsRow(Enumerable.Range(0, columns).Select(c => Preview.Columns[c].ColumnName), header: true));

            for (var r = 0; r < shownRows; r++)
                rowsJson.Add(TeamsRow(Enumerable.Range(0, columns).Select(c => Cell(Preview.Rows[r][c])), header: false));

            body.Add(new JsonObject
            {
                ["type"] = "Table",
                ["gridStyle"] = "accent",
                ["firstRowAsHeader"] = true,
                ["columns"] = columnDefs,
                ["rows"] = rowsJson
            });
        }

        var notes = AllNotes(shownRows);

        if (notes.Count > 0)
            body.Add(TextBlock(Clip(string.Join(" ", notes), 1000), subtle: true));

        var card = new JsonObject
        {
            ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
            ["type"] = "AdaptiveCard",
            ["version"] = "1.5",
            ["msteams"] = new JsonObject { ["width"] = "Full" },
            ["body"] = body
        };

        // The card goes inside a "message" envelope with an Adaptive Card attachment.
        var envelope = new JsonObject
        {
            ["type"] = "message",
            ["attachments"] = new JsonArray
            {
                new JsonObject { ["contentType"] = "application/vnd.microsoft.card.adaptive", ["content"] = card }
            }
        };

        return envelope.ToJsonString();
    }

    private static JsonObject TextBlock(string text, bool bolder = false, string? size = null, bool subtle = false)
    {
        var block = new JsonObject { ["type"] = "TextBlock", ["text"] = text, ["wrap"] = true };

        // Optional properties are added only when set, so the card leaves them at their defaults
        // otherwise.
        if (bolder) block["weight"] = "Bolder";
        if (size is not null) block["size"] = size;
        if (subtle) block["isSubtle"] = true;

        return block;
    }

    private static JsonObject TeamsRow(IEnumerable<string> cells, bool header)
    {
        var cellsJson = new JsonArray();

        foreach (var cell in cells)
        {
            var block = TextBlock(Cell(cell));

            // Only header cells are bold, and firstRowAsHeader marks the same row for the Table
            // element.
            if (header)
                block["weight"] = "Bolder";

            cellsJson.Add(new JsonObject { ["type"] = "TableCell", ["items"] = new JsonArray(block) });
        }

        return new JsonObject { ["type"] = "TableRow", ["cells"] = cellsJson };
    }


    // --- Slack Block Kit ----------------------------------------------------------------------------

    private string Slack(int shownRows)
    {
        var blocks = new JsonArray();

        // Slack's header block takes only plain text, and the title is clipped to 150 characters
        // here.
        blocks.Add(new JsonObject
        {
            ["type"] = "header",
            ["text"] = new JsonObject { ["type"] = "plain_text", ["text"] = Clip(Title, 150), ["emoji"] = false }
        });

        if (!string.IsNullOrWhiteSpace(Subtitle))
            blocks.Add(new JsonObject
            {
                ["type"] = "context",
                ["elements"] = new JsonArray(new JsonObject { ["type"] = "plain_text", ["text"] = Clip(Subtitle!, 400), ["emoji"] = false })
            });

        foreach (var fact in ShownFacts())
            blocks.Add(new JsonObject
            {
                ["type"] = "section",
                ["text"] = new JsonObject { ["type"] = "plain_text", ["text"] = Clip($"{fact.Key}: {fact.Value}", 2900), ["emoji"] = false }
            });

        var columns = Math.Min(MaxColumns, Preview?.Columns.Count ?? 0);

        if (Preview is not null && shownRows > 0 && columns > 0)
        {
            // Slack has no table control in Block Kit - a monospace code block with space-padded columns,
            // clipped so the whole table stays well under the 40 KB payload cap.
            var grid = new List<string[]> { Enumerable.Range(0, columns).Select(c => Cell(Preview.Columns[c].ColumnName)).ToArray() };

            for (var r = 0; r < shownRows; r++)
                grid.Add(Enumerable.Range(0, columns).Select(c => Cell(Preview.Rows[r][c])).ToArray());

            // Column widths are capped at 30 even though a cell may hold up to 63 characters.
            // Anything wider is cut at 30 with no "..." marker, so the grid stays narrow enough
            // for a chat window.
            var widths = Enumerable.Range(0, columns).Select(c => Math.Min(30, grid.Max(row => row[c].Length))).ToArray();
            // TrimEnd drops the padding after the last column, so lines carry no trailing spaces.
            var lines = grid.Select(row => string.Join("  ", row.Select((v, c) => (v.Length > widths[c] ? v[..widths[c]] : v).PadRight(widths[c]))).TrimEnd()).ToList();

            // The dashed separator goes in at index 1, directly under the header line. It is built
            // from the final widths so it lines up with the padded columns.
            lines.Insert(1, string.Join("  ", widths.Select(w => new string('-', w))));

            // Any "```" in the data is swapped for "'''" so it cannot close the code fence early.
            // Clip caps the inner text at 2900 characters, so the block text is at most 2906.
            var pre = "```" + Clip(string.Join("\n", lines).Replace("```", "'''"), 2900) + "```";

            blocks.Add(new JsonObject { ["type"] = "section", ["text"] = new JsonObject { ["type"] = "mrkdwn", ["text"] = pre } });
        }

        var notes = AllNotes(shownRows);

        if (notes.Count > 0)
            blocks.Add(new JsonObject
            {
                ["type"] = "context",
                ["elements"] = new JsonArray(new JsonObject { ["type"] = "plain_text", ["text"] = Clip(string.Join(" ", notes), 1000), ["emoji"] = false })
            });

        // `text` is the push-notification/fallback line every client renders when blocks fail.
        return new JsonObject { ["text"] = Clip(Title, 150), ["blocks"] = blocks }.ToJsonString();
    }


    // --- Helpers ------------------------------------------------------------------------------------

    private List<KeyValuePair<string, string>> ShownFacts()
        => (Facts ?? Array.Empty<KeyValuePair<string, string>>())
            .Where(f => !string.IsNullOrWhiteSpace(f.Key) || !string.IsNullOrWhiteSpace(f.Value))
            .Take(MaxFacts)
            .Select(f => new KeyValuePair<string, string>(Clip(OneLine(f.Key), MaxCellText), Clip(OneLine(f.Value), MaxFactText)))
            .ToList();

    /// <summary>
    /// Null becomes empty, and line breaks are flattened so each fact renders as a single line.
    /// </summary>
    private static string OneLine(string? value) => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();

    private static string Clip(string? value, int max)
    {
        var text = value ?? string.Empty;

        // The result is never longer than max. For example, a 250-character title with max 200
        // becomes 197 characters plus "...". Every max passed here is at least 60, which keeps max
        // - 3 from going negative.
        return text.Length <= max ? text : text[..(max - 3)] + "...";
    }
}
