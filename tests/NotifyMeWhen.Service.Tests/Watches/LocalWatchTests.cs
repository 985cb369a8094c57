/*
 * Tests the watch types that watch this machine, against a temporary folder that each test
 * instance creates and Dispose deletes. Make prepares a config the way the service does and
 * asserts that it passes both validations. Runs keeps one runtime and one state store and checks
 * at times the test chooses, so timing rules can be tested without waiting. Test goes through the
 * engine's test path instead. Some runtimes are built directly with a function that supplies disk
 * sizes or an uptime count. LocalHeartbeatTests needs the shared service because the call-in
 * arrives over HTTP.
 */
using System.Diagnostics;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

/// <summary>The watch types that watch this machine, each through the registry and the engine's check path.</summary>
public sealed class LocalWatchTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("nmw-local-").FullName;
    /// <summary>
    /// T0 is fixed once for the class; tests step their clock from it.
    /// </summary>
    private static readonly DateTimeOffset T0 = DateTimeOffset.UtcNow;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A config of the registered type as the service prepares one: defaults, the given settings, both validations passed.</summary>
    internal static (IWatchType Type, WatchConfig Config) Make(string type, params (string Key, string Value)[] settings)
    {
        var watch = WatchTypeRegistry.Find(type)!;
        var info = watch.GetInfo();
        var values = info.Fields.ToDictionary(f => f.Key, f => f.Default);
        // Overrides replace defaults by key, and a key missing from the fields is added.
        foreach (var (key, value) in settings) values[key] = value;
        var config = WatchValidator.Normalize(new WatchConfig
        {
            Id = Guid.NewGuid().ToString(), Type = type, Name = "w", CheckSeconds = info.DefaultCheckSeconds, Recipients = ["ops@example.com"], Settings = values,
        }, info);
        // An invalid setup fails here with the validator's message. The type's own check runs only
        // after the field checks pass.
        Assert.Null(WatchValidator.Validate(config, info) ?? watch.Validate(config));
        return (watch, config);
    }

    /// <summary>Checks in turn with one runtime and one state store, as the engine does between runs.</summary>
    private sealed class Runs(IWatchRuntime runtime, IWatchStateStore? state = null)
    {
        /// <summary>
        /// The context's config carries only the name; the runtime keeps the config it was created
        /// with. Both are named "w", which is the prefix seen in event subjects.
        /// </summary>
        private readonly WatchContext _context = new() { Config = new WatchConfig { Name = "w" }, State = state ?? new MemoryWatchStateStore() };
        /// <summary>
        /// The check is awaited synchronously so the tests stay plain, non-async methods.
        /// </summary>
        public WatchCheckResult At(DateTimeOffset now) => runtime.CheckAsync(_context, now, CancellationToken.None).GetAwaiter().GetResult();
        public static Runs Of((IWatchType Type, WatchConfig Config) made) => new(made.Type.CreateRuntime(made.Config));
    }

    private static WatchTestResult Test((IWatchType Type, WatchConfig Config) made) =>
        WatchEngine.TestAsync(made.Config, made.Type, CancellationToken.None).GetAwaiter().GetResult();

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void File_reports_a_new_file_once_it_has_settled()
    {
        var runs = Runs.Of(Make("file", ("Path", _dir)));
        // The first check runs on the empty folder and sets the baseline.
        runs.At(T0);
        Write("drop.csv", "a,b");
        // One second after the write the new file is not reported. Twenty seconds after, it is,
        // exactly once.
        Assert.Null(runs.At(T0.AddSeconds(1)).Events);
        Assert.Equal("w: 1 new file(s) arrived", Assert.Single(runs.At(T0.AddSeconds(20)).Events!).Subject);
    }

    [Fact]
    public void Folder_alerts_over_its_file_count()
    {
        foreach (var n in new[] { "1", "2", "3" }) Write(n + ".xml", n);
        // Three files against a limit of 2, with ConsecutiveChecks=1, so a single engine test
        // alerts.
        var result = Test(Make("folder", ("Path", _dir), ("Limit", "2"), ("ConsecutiveChecks", "1")));
        Assert.Equal("ALERT", result.State);
    }

    [Fact]
    public void Logfile_alerts_on_an_appended_matching_line()
    {
        var log = Write("app.log", "start\n");
        var runs = Runs.Of(Make("logfile", ("Path", log), ("Match", "error"), ("IncludeDetails", "true")));
        Assert.Equal("OK", runs.At(T0).State);
        // The appended text ends in an unfinished line. The lowercase match "error" is expected to
        // hit "ERROR disk gone".
        File.AppendAllText(log, "all fine\nERROR disk gone\nhalf a li");
        var result = runs.At(T0.AddSeconds(15));
        Assert.Equal("ALERT", result.State);
        Assert.Contains("ERROR disk gone", Assert.Single(result.Events!).Html);
        // Nothing new and complete has arrived since, so the partial line does not alert and the
        // matched line is not reported again.
        Assert.Equal("OK", runs.At(T0.AddSeconds(30)).State);
    }

    /// <summary>Substring or regular expression, case as chosen, and a rolled-over (smaller) log read from its start.</summary>
    [Theory]
    [InlineData(LogFileWatchType.Contains, "Timeout", "true", "a timeout here\n", true)]
    [InlineData(LogFileWatchType.Contains, "Timeout", "false", "a timeout here\n", false)]
    [InlineData(LogFileWatchType.Regex, @"code \d{3}$", "true", "failed with code 503\n", true)]
    [InlineData(LogFileWatchType.Regex, @"code \d{3}$", "true", "failed with code 5031\n", false)]
    public void Logfile_matches_by_mode_and_follows_a_rolled_log(string mode, string match, string ignoreCase, string line, bool alerts)
    {
        // The file starts at 201 bytes. The rewrite below is shorter, which is what marks it as
        // rolled over and makes the next check read from the start.
        var log = Write("app.log", new string('x', 200) + "\n");
        var runs = Runs.Of(Make("logfile", ("Path", log), ("MatchMode", mode), ("Match", match), ("IgnoreCase", ignoreCase)));
        runs.At(T0);
        File.WriteAllText(log, line);
        // "5031" fails because \d{3}$ needs exactly three digits before the line end. "503"
        // passes, so the newline is not part of what $ sees.
        Assert.Equal(alerts ? "ALERT" : "OK", runs.At(T0.AddSeconds(15)).State);
    }

    [Fact]
    public void Iislog_alerts_on_server_errors_appended_to_the_newest_log()
    {
        // The log starts with only its #Fields header, which names the columns the entries below
        // follow.
        var log = Write("u_ex261213.log", "#Fields: date time cs-uri-stem sc-status\n");
        var runs = Runs.Of(Make("iislog", ("Folder", _dir), ("Count", "2")));
        runs.At(T0);
        var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        // One 200 and two server errors (500 and 503). The errors reach Count=2.
        File.AppendAllText(log, $"{stamp} /ok 200\n{stamp} /a 500\n{stamp} /b 503\n");
        Assert.Equal("ALERT", runs.At(DateTimeOffset.UtcNow).State);
    }

    /// <summary>When the log rotates with more than one check's worth of the old file unread, its last lines are still read.</summary>
    [Fact]
    public void Iislog_finishes_a_rotated_log_before_the_new_one()
    {
        var old = Write("u_ex261213.log", "#Fields: date time cs-uri-stem sc-status\n");
        var runs = Runs.Of(Make("iislog", ("Folder", _dir), ("Count", "2")));
        runs.At(T0);
        var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        // About 7 MB of good requests, more than one check reads, then two server errors.
        File.AppendAllText(old, string.Concat(Enumerable.Repeat($"{stamp} /ok 200\n", 250_000)) + $"{stamp} /a 500\n{stamp} /b 503\n");
        var rotated = Write("u_ex261214.log", "#Fields: date time cs-uri-stem sc-status\n");
        // The new log is dated a minute later, so it is the newest. The next check is expected to
        // move to it only after finishing the old one.
        File.SetLastWriteTimeUtc(rotated, File.GetLastWriteTimeUtc(old).AddMinutes(1));
        runs.At(DateTimeOffset.UtcNow);
        // The first check after the appends reads part of the backlog. The second reaches the two
        // errors at the end of the old file.
        Assert.Equal("ALERT", runs.At(DateTimeOffset.UtcNow).State);
    }

    [Fact]
    public void Filehash_reports_a_changed_file()
    {
        var file = Write("hosts", "127.0.0.1 localhost");
        var runs = Runs.Of(Make("filehash", ("Paths", file)));
        runs.At(T0);
        File.WriteAllText(file, "10.0.0.1 localhost");
        // The hash taken at the first check no longer matches the rewritten content.
        Assert.NotEmpty(runs.At(T0.AddMinutes(5)).Events!);
    }

    [Fact]
    public void Filevalue_alerts_when_the_json_value_passes_the_limit()
    {
        var file = Write("status.json", """{ "queues": [ { "depth": 150 } ] }""");
        // queues[0].depth reads 150, which is above the limit of 100.
        var result = Test(Make("filevalue", ("Path", file), ("Where", "queues[0].depth"), ("Rule", "is above"), ("Limit", "100")));
        Assert.Equal("ALERT", result.State);
        Assert.Equal("Value: 150", result.Detail);
    }

    /// <summary>Each format's path to the value, and a missing step that gives no value rather than an error.</summary>
    [Theory]
    [InlineData("JSON", """{"a":{"b":[1,{"c":"x y"}]}}""", "$.a.b[1].c", "x y")]
    [InlineData("JSON", """{"a":{"b":[1]}}""", "a.b[3]", null)]
    [InlineData("XML", """<report><queue depth="7"><name>in</name></queue></report>""", "report/queue/@depth", "7")]
    [InlineData("XML", """<report><queue><name>in</name></queue></report>""", "report/queue/name", "in")]
    [InlineData("CSV", "when;depth\n1;5\n2;9\n", "depth", "9")]
    [InlineData("Text (regular expression)", "Pending: 4\nPending: 12\n", @"Pending: (\d+)", "12")]
    public void Filevalue_reads_each_format(string format, string content, string where, string? expected)
    {
        var file = Write("value.txt", content);
        // With the "changes" rule, a single engine test has nothing earlier to compare with, so
        // every case is expected OK. Each case writes value.txt, so the format comes from the
        // setting and not from the extension.
        var result = Test(Make("filevalue", ("Path", file), ("Format", format), ("Where", where), ("Match", "Last match"), ("Rule", "changes")));
        Assert.Equal("OK", result.State);
        Assert.Equal(expected is null ? "No value in the file yet." : "Value: " + expected, result.Detail);
    }

    /// <summary>
    /// Cases: the JSON path works with or without a leading "$.", and b[3] past the end of the
    /// array gives no value. XML reads an attribute with @ or an element's text. CSV splits on ';'
    /// and picks the column by its header, with "Last match" taking the last row (9). The regex
    /// capture takes the last match (12).
    /// </summary>
    [Fact]
    public void Ransomware_reports_files_with_a_ransomware_extension()
    {
        var runs = Runs.Of(Make("ransomware", ("Paths", _dir)));
        Write("report.docx", "x");
        // The first scan only records report.docx.
        Assert.Equal("OK", runs.At(DateTimeOffset.UtcNow).State);
        Write("report.docx.lockbit", "x");
        var result = runs.At(DateTimeOffset.UtcNow);
        Assert.Equal("ALERT", result.State);
        Assert.Contains("ransomware extension", Assert.Single(result.Events!).Subject);
    }

    /// <summary>A spike needs more than the limit and a rise of half the limit since the last scan; a canary is compared with its first signature.</summary>
    [Fact]
    public void Ransomware_spike_and_canary_rules()
    {
        // The canary lies inside the scanned folder.
        var canary = Write("~do-not-touch.txt", "canary");
        var runs = Runs.Of(Make("ransomware", ("Paths", _dir), ("MaxFiles", "5"), ("CanaryFiles", canary)));
        runs.At(DateTimeOffset.UtcNow);
        for (var i = 0; i < 3; i++) Write($"a{i}.txt", "x");
        Assert.Equal("OK", runs.At(DateTimeOffset.UtcNow).State); // 4 changed: under the limit
        for (var i = 0; i < 3; i++) Write($"b{i}.txt", "x");
        Assert.Contains("files changed", Assert.Single(runs.At(DateTimeOffset.UtcNow).Events!).Subject); // 7: over 5, up 3
        Assert.Equal("OK", runs.At(DateTimeOffset.UtcNow).State); // still 7: busy, not rising
        // Deleting the canary must be reported even though the file count now falls.
        File.Delete(canary);
        Assert.Equal("w: a canary file was deleted", Assert.Single(runs.At(DateTimeOffset.UtcNow).Events!).Subject);
    }

    [Fact]
    public void Disk_alerts_below_its_free_space_threshold()
    {
        // A threshold of 1,000,000 GB is more free space than the drive has, so the engine test
        // alerts.
        var result = Test(Make("disk", ("Drive", _dir), ("Measure", DiskSpaceWatchType.MeasureGb), ("Threshold", "1000000")));
        Assert.Equal("ALERT", result.State);
    }

    /// <summary>The forecast waits for readings, ignores a trivial shrink, and raises after two checks that say "full within the days".</summary>
    [Theory]
    [InlineData(10_000_000_000L, true)]   // 10 GB an hour off 100 GB: full in hours
    [InlineData(10_000L, false)]          // a few bytes an hour: below the 1 MB a day that counts
    public void Disk_forecast_projects_the_trend(long shrinkPerHour, bool alerts)
    {
        var made = Make("disk.forecast", ("Drive", _dir), ("DaysLeft", "2"), ("WindowHours", "4"));
        var free = 100_000_000_000L;
        // The supplied function reports a free size that the loop lowers, against a fixed total of
        // 500 GB.
        var runs = new Runs(new DiskForecastRuntime(made.Config, _ => (free, 500_000_000_000L)));
        Assert.Contains("collecting readings", runs.At(T0).Detail);
        WatchCheckResult last = null!;
        // At 10 GB an hour, 60 GB remain after four hours. At that rate this is about six hours,
        // well inside the two days. At 10,000 bytes an hour the drop is 240,000 bytes a day.
        for (var hour = 1; hour <= 4; hour++)
        {
            free -= shrinkPerHour;
            last = runs.At(T0.AddHours(hour));
        }
        Assert.Equal(alerts ? "ALERT" : "OK", last.State);
        // The engine test uses the registered type instead of this runtime and is expected to
        // report OK.
        Assert.Equal("OK", Test(made).State);
    }

    [Fact]
    public void Reboot_reports_a_restart()
    {
        Assert.StartsWith("Up since", Test(Make("reboot")).Detail);
        var ticks = 50_000_000L;
        // The uptime count comes from the supplied function. It starts at 50,000,000.
        var runs = new Runs(new RebootRuntime(Make("reboot", ("Mode", RebootWatchType.Restart)).Config, () => ticks));
        runs.At(T0);
        // The count falls below its earlier value, which the next check reads as a restart.
        ticks = 60_000;
        Assert.Equal("w: the PC restarted", Assert.Single(runs.At(T0.AddMinutes(1)).Events!).Subject);
    }

    [Fact]
    public void Process_alerts_while_a_program_that_should_not_run_runs()
    {
        // Starting "sleep" puts a process of that name in the list. The finally block kills it
        // even when the assertion fails.
        using var sleeper = Process.Start("sleep", "30");
        try
        {
            var result = Test(Make("process", ("ProcessName", "sleep"), ("Mode", ProcessWatchType.ModeRunning), ("ConsecutiveChecks", "1")));
            Assert.Equal("ALERT", result.State);
        }
        finally
        {
            sleeper.Kill();
        }
    }

    [Fact]
    public void Command_alerts_on_a_failing_exit_code()
    {
        // The shell prints a line and exits with 3. The default rule alerts on the non-zero code,
        // the subject names the program by its file name "sh", and the detail joins the code with
        // the output.
        var result = Test(Make("command", ("Program", "/bin/sh"), ("Arguments", "-c \"echo backup missing; exit 3\"")));
        Assert.Equal("ALERT", result.State);
        Assert.Equal(["w: sh failed (exit code 3)"], result.WouldAlert);
        Assert.Equal("Exit code 3: backup missing", result.Detail);
    }

    /// <summary>The output rules, a program that can't start, and one that outruns its time limit.</summary>
    [Theory]
    [InlineData("/bin/sh", "-c \"echo all OK\"", CommandWatchType.Contains, "error", "OK")]
    [InlineData("/bin/sh", "-c \"echo ERROR: full\"", CommandWatchType.Contains, "error", "ALERT")]
    [InlineData("/bin/sh", "-c \"echo done\"", CommandWatchType.Lacks, "done", "OK")]
    [InlineData("/bin/sh", "-c \"echo\"", CommandWatchType.Lacks, "done", "ALERT")]
    [InlineData("/no/such/program", "", CommandWatchType.ExitCode, "", "Error")]
    [InlineData("/bin/sh", "-c \"sleep 5\"", CommandWatchType.ExitCode, "", "Error")]
    public void Command_rules(string program, string arguments, string rule, string match, string state)
    {
        // With TimeoutSeconds=1, "sleep 5" outruns the limit and ends as Error, as does a program
        // that can't start. Contains matches "ERROR" against "error". Lacks alerts on empty
        // output.
        var result = Test(Make("command", ("Program", program), ("Arguments", arguments), ("Rule", rule), ("Match", match), ("TimeoutSeconds", "1")));
        Assert.Equal(state, result.State);
    }

    [Fact]
    public void Reminder_test_shows_the_email_it_will_send()
    {
        var result = Test(Make("reminder", ("Message", "buy milk")));
        Assert.Equal(["w: reminder: buy milk"], result.WouldAlert);
    }

    /// <summary>Armed silently, sent once when due, and skipped when found later than the grace hours.</summary>
    [Theory]
    [InlineData(1, "Reminder sent")]
    [InlineData(13, "Skipped the reminder")]
    public void Reminder_is_sent_once_within_its_grace(int hoursLate, string expected)
    {
        // The reminder is due at 09:00 UTC with 12 hours of grace.
        var config = Make("reminder", ("Message", "buy milk"), ("TimeOfDay", "09:00"), ("GraceHours", "12")).Config;
        var runs = new Runs(new ReminderRuntime(config, TimeZoneInfo.Utc));
        var nine = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
        // A check a minute before 09:00 only arms the reminder, with no events.
        Assert.Null(runs.At(nine.AddMinutes(-1)).Events);
        // An hour late is inside the grace, so the reminder is sent. Thirteen hours late is past
        // it, so the reminder is skipped.
        Assert.StartsWith(expected, runs.At(nine.AddHours(hoursLate)).Detail);
        // A minute later no event is raised in either case, so the reminder is not sent twice.
        Assert.Null(runs.At(nine.AddHours(hoursLate).AddMinutes(1)).Events);
    }
}

/// <summary>The check-in watch needs the service: the call-in arrives on /api/heartbeat/{key}.</summary>
[Collection("Service")]
public sealed class LocalHeartbeatTests(ServiceFactory service)
{
    [Fact]
    public async Task Heartbeat_is_quiet_after_a_call_in_and_alerts_when_late()
    {
        // The unique key keeps this call-in apart from any other watch's.
        var key = "local-heartbeat-" + Guid.NewGuid().ToString("N");
        var (type, config) = LocalWatchTests.Make("heartbeat", ("Key", key), ("MaxMinutes", "1"));
        // The watch is saved in the store so the heartbeat endpoint can find it by key. The
        // finally block deletes it again.
        await WatchStore.UpsertAsync(config, type.GetInfo());
        try
        {
            using var http = service.Client();
            (await http.PostAsync($"/api/heartbeat/{key}", null)).EnsureSuccessStatusCode();

            var runtime = type.CreateRuntime(config);
            // The check reads through the persistent store keyed by the watch's ID, not through a
            // memory store.
            var context = new WatchContext { Config = config, State = new SqliteWatchStateStore(config.Id) };
            var now = DateTimeOffset.UtcNow;
            Assert.StartsWith("Last check-in", (await runtime.CheckAsync(context, now, default)).Detail);
            // With MaxMinutes=1, a check two minutes later finds the call-in overdue.
            Assert.Equal("ALERT", (await runtime.CheckAsync(context, now.AddMinutes(2), default)).State);
        }
        finally
        {
            await WatchStore.DeleteAsync(config.Id);
        }
    }
}
