/*
 * Exercises the rules behind the SQL watches and scheduled reports using only in-memory data: the
 * read-only query guard, report parameters and placeholders, Quartz schedule checks and
 * due-instant decisions, and building and sweeping report files. The drift, compare and version
 * runtimes take a query delegate in place of a database, so each test scripts the rows that every
 * check sees. Where a runtime keeps state, CheckAsync runs twice: the first check only sets a
 * baseline in the context's in-memory state store. The Microsoft Graph upload goes through a fake
 * HttpMessageHandler that records each request. Table and Context are also used by SqlWatchTests.
 */
using System.Data;
using ClosedXML.Excel;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

/// <summary>The rules the SQL watches and scheduled reports rest on that need no SQL Server.</summary>
public class SqlWatchRuleTests
{
    /// <summary>
    /// Every column is typed object, so any row value fits. Each row array is added in column
    /// order, and an array with more values than columns makes Rows.Add throw.
    /// </summary>
    internal static DataTable Table(string[] columns, params object[][] rows)
    {
        var t = new DataTable();
        foreach (var c in columns) t.Columns.Add(c, typeof(object));
        foreach (var r in rows) t.Rows.Add(r);
        return t;
    }

    /// <summary>
    /// Each call gets a new watch id and a fresh MemoryWatchStateStore, so state a runtime keeps
    /// between its checks never carries over into another test.
    /// </summary>
    internal static WatchContext Context(string type, Dictionary<string, string> settings) => new()
    {
        Config = new WatchConfig { Id = Guid.NewGuid().ToString(), Type = type, Name = "w", Recipients = ["ops@example.com"], Settings = settings },
        State = new MemoryWatchStateStore(),
    };

    [Theory]
    [InlineData("SELECT COUNT(*) FROM Orders WHERE Note = 'DROP TABLE x' -- DELETE later", null)]
    [InlineData("WITH o AS (SELECT 1 AS n) SELECT n FROM o;", null)]
    [InlineData("  ", "Enter the query.")]
    [InlineData("SELECT 1; DROP TABLE Orders", "Only one statement is allowed: remove everything after the ';'.")]
    [InlineData("DELETE FROM Orders", "The query must be one SELECT (or WITH ... SELECT).")]
    [InlineData("SELECT * INTO Copy FROM Orders", "The query may only read data: 'INTO' isn't allowed.")]
    [InlineData("SELECT [Update] FROM t /* exec */ WHERE 1 = 1 EXEC sp_who", "The query may only read data: 'EXEC' isn't allowed.")]
    public void Read_only_guard_lets_one_select_through(string query, string? expected)
        => Assert.Equal(expected, SqlReadOnlyGuard.Check(query));

    /// <summary>Wednesday 2026-12-09, weeks starting on Monday.</summary>
    [Theory]
    [InlineData("@FromDate = start of last week", "Date", "2026-11-30")]
    [InlineData("@Until = end of this month", "Date", "2026-12-31")]
    [InlineData("@Since = 3 days ago", "Date", "2026-12-06")]
    [InlineData("@Region = West", "NVarChar", "'West'")]
    [InlineData("@Code varchar = 007", "VarChar", "'007'")]
    [InlineData("@Top = 25", "Int", "25")]
    [InlineData("@Top int = many", null, "Parameter @Top: 'many' isn't a valid int.")]
    public void Report_parameters_resolve_against_the_run_date(string line, string? dbType, string expected)
    {
        // Each case is a single line holding one parameter definition, and Assert.Single fails if
        // it parses into none or more than one.
        var definition = Assert.Single(ReportParameters.Parse(line, out var parseError));
        Assert.Null(parseError);
        // The run date is a Wednesday and weeks start Monday. This week starts two days earlier,
        // so start of last week lands nine days before the run date. 3 days ago is the Sunday
        // before, and end of this month is the month's last day.
        var p = ReportParameters.Resolve(definition, new DateOnly(2026, 12, 9), DayOfWeek.Monday, out var error);
        // A resolved parameter is compared by its Display text: text quoted, numbers bare. When
        // resolving fails, p is null and the error message is compared instead, which is why the
        // bad int case expects a null DbType.
        Assert.Equal(expected, p?.Display ?? error);
        // Untyped text resolves to NVarChar, a declared varchar keeps the leading zeros of 007,
        // and a bare number becomes Int.
        Assert.Equal(dbType, p?.DbType.ToString());
    }

    [Fact]
    public void Report_query_placeholders_are_found_outside_literals_and_comments()
        => Assert.Equal(["@From", "@Region"], ReportParameters.UsedNames("SELECT * FROM t WHERE d >= @From AND r = @Region AND x = '@NotOne' -- @Nor"));

    /// <summary>
    /// Check returns null for an accepted expression. The six-field Quartz form with seconds and ?
    /// passes for a weekly run. The every-minute expression is refused as more frequent than five
    /// minutes, and plain words are refused as not being cron.
    /// </summary>
    [Theory]
    [InlineData("0 0 7 ? * MON", false)]
    [InlineData("0 * * * * ?", true)]
    [InlineData("every monday", true)]
    public void Report_schedule_is_a_quartz_cron_at_most_every_five_minutes(string cron, bool refused)
        => Assert.Equal(refused, ReportSchedule.Check(cron, TimeZoneInfo.Utc, DateTimeOffset.UtcNow) != null);

    /// <summary>No stored instant: only the next one is stored; before it nothing runs; once due, it runs for the stored instant.</summary>
    [Fact]
    public void Report_schedule_runs_once_per_due_instant()
    {
        // TryCreate returns null on a bad expression; the ! asserts that this one is valid, firing
        // Mondays at 07:00 UTC.
        var cron = ReportSchedule.TryCreate("0 0 7 ? * MON", TimeZoneInfo.Utc, out _)!;
        var wed = new DateTimeOffset(2026, 12, 9, 12, 0, 0, TimeSpan.Zero);
        // With no stored instant, Decide does not run. It returns the next Monday 07:00 after the
        // Wednesday noon, to be stored.
        var first = ReportSchedule.Decide(cron, null, wed);
        Assert.Equal((false, new DateTimeOffset(2026, 12, 14, 7, 0, 0, TimeSpan.Zero)), (first.RunNow, first.NextDue!.Value));
        // A day later is still before the stored Monday, so nothing runs.
        Assert.False(ReportSchedule.Decide(cron, first.NextDue, wed.AddDays(1)).RunNow);
        // Five days after Wednesday noon is Monday noon, past the stored 07:00. The run is
        // reported for the stored instant rather than for now, and the next due instant moves on
        // one week.
        var due = ReportSchedule.Decide(cron, first.NextDue, wed.AddDays(5));
        Assert.Equal((true, first.NextDue, new DateTimeOffset(2026, 12, 21, 7, 0, 0, TimeSpan.Zero)), (due.RunNow, due.Occurrence, due.NextDue!.Value));
    }

    [Theory]
    [InlineData(ReportFormats.Excel)]
    [InlineData(ReportFormats.Pdf)]
    public void Report_file_is_built_from_the_result(string format)
    {
        // Typed string, int and decimal columns, plus a non-ASCII customer name, check that values
        // survive into both formats.
        var table = new DataTable();
        table.Columns.Add("Customer", typeof(string));
        table.Columns.Add("Orders", typeof(int));
        table.Columns.Add("Total", typeof(decimal));
        table.Rows.Add("Zoë Ltd", 3, 120.5m);
        table.Rows.Add("Acme", 7, 99m);
        var runAt = new DateTimeOffset(2026, 12, 14, 7, 0, 0, TimeSpan.Zero);
        // The name comes from the {name}_{date} pattern and the format; its extension is checked
        // per format below.
        var name = ReportFileBuilder.FileName("{name}_{date}", "Weekly orders", format, runAt, TimeZoneInfo.Utc);

        // The last argument is a size cap of 1 MB, far above this two-row result.
        var file = ReportFileBuilder.Build(table, format, name, "Weekly orders", runAt, TimeZoneInfo.Utc, 1024 * 1024);

        if (format == ReportFormats.Excel)
        {
            Assert.EndsWith(".xlsx", file.FileName);
            using var book = new XLWorkbook(new MemoryStream(file.Content));
            var sheet = book.Worksheets.First();
            // Each used row becomes its formatted cell texts joined by |. Only prefixes are
            // checked, so the test does not depend on how the Total cell is formatted.
            var cells = sheet.RangeUsed()!.Rows().Select(r => string.Join("|", r.Cells().Select(c => c.GetFormattedString()))).ToList();
            Assert.Contains(cells, r => r.StartsWith("Customer|Orders|Total"));
            Assert.Contains(cells, r => r.StartsWith("Zoë Ltd|3|"));
        }
        else
        {
            Assert.EndsWith(".pdf", file.FileName);
            // Opening in Import mode only has to parse the bytes; the two rows are expected to fit
            // on one page.
            using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(file.Content), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            Assert.Equal(1, pdf.PageCount);
        }
    }

    /// <summary>
    /// The 4-byte cap is below the size this one-cell CSV is expected to reach, so Build throws
    /// ReportCapException instead of returning a file.
    /// </summary>
    [Fact]
    public void Report_file_over_the_size_limit_is_refused()
        => Assert.Throws<ReportCapException>(() => ReportFileBuilder.Build(Table(["n"], [1]), ReportFormats.Csv, "r.csv", "r", DateTimeOffset.UtcNow, TimeZoneInfo.Utc, 4));

    [Fact]
    public void Sweeper_removes_report_folders_not_written_for_two_days()
    {
        var root = Directory.CreateTempSubdirectory("nmw-reports").FullName;
        try
        {
            // The file is written before the folder's time is backdated, because adding a file
            // updates the folder's last write time and would undo the backdating.
            var old = Directory.CreateDirectory(Path.Combine(root, "old")).FullName;
            File.WriteAllText(Path.Combine(old, "r.xlsx"), "x");
            Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-3));
            var recent = Directory.CreateDirectory(Path.Combine(root, "recent")).FullName;

            // The cutoff is two days back. The folder backdated to three days is removed, the
            // just-created one is kept, and Sweep returns the number removed.
            Assert.Equal(1, ReportFileSweeper.Sweep(root, DateTimeOffset.UtcNow.AddDays(-2)));
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>The first look is the baseline; a changed server setting and database option are then listed old -> new.</summary>
    [Fact]
    public async Task Drift_reports_changed_settings_against_the_last_look()
    {
        // One database row whose columns match dbColumns in order; only the recovery model changes
        // between looks.
        object[] Db(string recovery) => ["App", 160, recovery, 0, 0, "CHECKSUM", 0, 1, 60, 5, "16.0.4135.4"];
        string[] dbColumns = ["name", "compatibility_level", "recovery_model_desc", "is_auto_close_on", "is_auto_shrink_on", "page_verify_option_desc",
            "is_trustworthy_on", "is_read_committed_snapshot_on", "target_recovery_time_in_seconds", "database_id", "server_version"];
        // Two scripted looks: MAXDOP 0 with FULL recovery, then 8 with SIMPLE.
        var looks = new Queue<(string Maxdop, string Recovery)>([("0", "FULL"), ("8", "SIMPLE")]);
        (string Maxdop, string Recovery) look = default;
        Task<DataTable> Query(string sql, CancellationToken ct)
        {
            // A look is dequeued only when the server-setting query is asked, and the database
            // query then reuses it. Each check must therefore ask ConfigSql first, and a third
            // check would find the queue empty and throw.
            if (sql == SqlDriftRuntime.ConfigSql) look = looks.Dequeue();
            return Task.FromResult(sql == SqlDriftRuntime.ConfigSql
                ? Table(["name", "value_in_use"], ["max degree of parallelism", look.Maxdop])
                : Table(dbColumns, Db(look.Recovery)));
        }
        // Change mode with details raises events only when something differs from the previous
        // look, and lists each difference in the body.
        var settings = new Dictionary<string, string> { ["ServerConfig"] = "prod", ["Mode"] = SqlDriftWatchType.ModeChange, ["IncludeDetails"] = "true" };
        var ctx = Context("sql.drift", settings);
        var drift = new SqlDriftRuntime(ctx.Config, Query);

        // The first check records the baseline and raises no event; Events may be null, hence the
        // ?? [].
        Assert.Empty((await drift.CheckAsync(ctx, DateTimeOffset.UtcNow, default)).Events ?? []);
        var change = Assert.Single((await drift.CheckAsync(ctx, DateTimeOffset.UtcNow, default)).Events!);

        // The subject counts each kind separately, one server setting and one database option, and
        // the HTML body escapes the arrow's > as &gt;.
        Assert.Contains("1 server setting and 1 database option changed on prod", change.Subject);
        Assert.Contains("max degree of parallelism: 0 -&gt; 8", change.Html);
        Assert.Contains("App: recovery_model FULL -&gt; SIMPLE", change.Html);
    }

    /// <summary>The two servers' first values may differ by the tolerance; one more is a disagreement.</summary>
    [Theory]
    [InlineData(1000, 1003, 3, "OK")]
    [InlineData(1000, 1004, 3, "ALERT")]
    [InlineData(1004, 1000, 3, "ALERT")]
    public async Task Compare_alerts_when_the_two_servers_differ_by_more_than_allowed(int a, int b, int tolerance, string state)
    {
        // A ConsecutiveChecks value of 1 lets a single disagreeing check raise the alert. The stub
        // answers by server name, so A gets a and B gets b. With tolerance 3, 1000 against 1003 is
        // within it and 1004 is one over; the reversed case shows the difference counts in either
        // direction.
        var settings = new Dictionary<string, string> { ["ServerConfig"] = "A", ["ServerConfigB"] = "B", ["Query"] = "SELECT COUNT(*) FROM Orders", ["Tolerance"] = tolerance.ToString(), ["ConsecutiveChecks"] = "1" };
        var ctx = Context("sql.compare", settings);
        var compare = new SqlCompareRuntime(ctx.Config, (server, db, sql, ct) => Task.FromResult(Table(["n"], [server == "A" ? a : b])));

        var result = await compare.CheckAsync(ctx, DateTimeOffset.UtcNow, default);

        Assert.Equal(state, result.State);
        Assert.Equal(state == "ALERT" ? ["w: A and B disagree"] : [], (result.Events ?? []).Select(e => e.Subject));
    }

    /// <summary>The version watch compares builds as numbers: 16.0.4135 is newer than 16.0.1000, and a lower build says so.</summary>
    [Theory]
    [InlineData("16.0.1000.6", "16.0.4135.4", "was patched: 16.0.1000.6 -> 16.0.4135.4")]
    [InlineData("16.0.4135.4", "16.0.990.1", "went to an OLDER build: 16.0.4135.4 -> 16.0.990.1")]
    public async Task Version_change_is_reported_as_patched_or_older(string before, string after, string expected)
    {
        // The first check takes the first build as the baseline, and the second check sees the
        // next one.
        var builds = new Queue<string>([before, after]);
        var ctx = Context("sql.version", new() { ["ServerConfig"] = "prod" });
        var version = new SqlVersionRuntime(ctx.Config, (sql, ct) => Task.FromResult(
            Table(["v", "l", "u", "r", "e", "b"], [builds.Dequeue(), "RTM", "CU1", "KB1", "Developer Edition", "Microsoft SQL Server 2022"])));

        Assert.Empty((await version.CheckAsync(ctx, DateTimeOffset.UtcNow, default)).Events ?? []);
        // Builds compare part by part as numbers: 990 is below 4135, although as text it would
        // sort above it.
        var change = Assert.Single((await version.CheckAsync(ctx, DateTimeOffset.UtcNow, default)).Events!);
        Assert.Contains(expected, change.Subject);
    }

    /// <summary>Answers Microsoft Graph's calls with the shapes the uploader reads, and keeps the addresses asked for.</summary>
    private sealed class GraphAnswers : HttpMessageHandler
    {
        /// <summary>
        /// Each request as method plus full URL, in the order sent, for the test to assert on.
        /// </summary>
        public readonly List<string> Asked = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.ToString();
            Asked.Add(request.Method + " " + url);
            // Answers are routed by URL fragment: token requests get an access token, uploads get
            // the file's web address, and anything else, such as the site lookup, gets a site id.
            // The drive listing puts the wanted library second, so picking the first drive would
            // send the upload to the wrong id.
            var json = url.Contains("/oauth2/") ? """{"access_token":"t","expires_in":3600}"""
                : url.Contains("/drives?") ? """{"value":[{"id":"d-other","name":"Shared"},{"id":"d1","name":"Reports"}]}"""
                : url.Contains("/content") ? """{"webUrl":"https://contoso.sharepoint.com/sites/Finance/Reports/Weekly/r.xlsx"}"""
                : """{"id":"site-1"}""";
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>The upload finds the site, then the named library, then puts the file in the folder and gives back its address.</summary>
    [Fact]
    public async Task Report_upload_puts_the_file_in_the_named_library_and_folder()
    {
        // An empty temporary file serves as the built report and is deleted whatever the outcome.
        var file = Path.GetTempFileName();
        try
        {
            var graph = new GraphAnswers();
            var settings = new DeliverySettings { GraphTenantId = "tenant", GraphClientId = "client", GraphClientSecret = "secret" };
            var item = new ReportDeliveryItem("Weekly", file, "r.xlsx", ReportFormats.Excel, 2, 2, DateTimeOffset.UtcNow, "pc");

            // The target is site path, library name and folder; the handler answers every call, so
            // no network is used.
            var url = await new GraphReportUploader(graph).UploadAsync(settings, new ReportUploadTarget("contoso.sharepoint.com/sites/Finance", "Reports", "Weekly"), item, default);

            Assert.Equal("https://contoso.sharepoint.com/sites/Finance/Reports/Weekly/r.xlsx", url);
            // The site is looked up by host and server-relative path, selecting only its id. The
            // upload then goes to drive d1, the library named Reports, under the Weekly folder.
            Assert.Contains("GET https://graph.microsoft.com/v1.0/sites/contoso.sharepoint.com:/sites/Finance?$select=id", graph.Asked);
            Assert.Contains(graph.Asked, a => a.StartsWith("PUT https://graph.microsoft.com/v1.0/drives/d1/root:/Weekly/r.xlsx:/content"));
        }
        finally { File.Delete(file); }
    }
}
