/*
 * Runs the Windows-only watch types through the engine off Windows, then checks the logic under
 * them with injected readings. Config builds a WatchConfig from a registered type's fields and
 * defaults and overrides only the named settings. Context pairs a config with an in-memory state
 * store, so each test starts with empty state unless it shares one. Most runtime tests call
 * CheckAsync two or more times on one context: the first call records a baseline in that state and
 * later calls compare against it. The delegates or probe objects given to each runtime decide what
 * every call sees.
 */
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

/// <summary>The Windows-only watch types: their checks off Windows, and the rules they rest on that need no Windows.</summary>
public class WindowsWatchTests
{
    /// <summary>
    /// Every field starts from its default, with null turned into an empty string, and the type's
    /// default interval. The given keys are then written over those values. A key that is not among
    /// the fields is added, not refused.
    /// </summary>
    private static WatchConfig Config(string type, params (string Key, string Value)[] settings)
    {
        var info = WatchTypeRegistry.Find(type)!.GetInfo();
        var values = info.Fields.ToDictionary(f => f.Key, f => f.Default ?? "");
        foreach (var (key, value) in settings) values[key] = value;
        return new WatchConfig { Type = type, Name = "w", CheckSeconds = info.DefaultCheckSeconds, Recipients = ["ops@example.com"], Settings = values };
    }

    /// <summary>
    /// A null store means a fresh MemoryWatchStateStore, so no state carries over between tests.
    /// </summary>
    private static WatchContext Context(WatchConfig config, IWatchStateStore? state = null) =>
        new() { Config = config, State = state ?? new MemoryWatchStateStore() };

    /// <summary>Each type, its fields filled, validates and runs through the engine's test path to the Windows API it calls, which off Windows comes back as the error result (the root store alone is readable here).</summary>
    [Theory]
    [InlineData("eventlog", "", "EventLog access is not supported")]
    [InlineData("eventpreset", "", "EventLog access is not supported")]
    [InlineData("remotelogon", "", "EventLog access is not supported")]
    [InlineData("appcrash", "", "EventLog access is not supported")]
    [InlineData("task", "TaskName=Backup", "Task Scheduler isn't available")]
    [InlineData("schedtasks", "", "Task Scheduler isn't available")]
    [InlineData("winhealth", "", "Registry is not supported")]
    [InlineData("load", "", "kernel32")]
    [InlineData("hardware", "", "System.Management")]
    [InlineData("printer", "", "System.Management")]
    [InlineData("hyperv", "", "System.Management")]
    [InlineData("startup", "", "Object reference")]
    [InlineData("ports", "", "iphlpapi")]
    [InlineData("firewallrules", "", "Windows Firewall isn't available")]
    [InlineData("software", "", "Registry is not supported")]
    [InlineData("svcstuck", "ServiceName=Spooler", "ServiceController")]
    [InlineData("services", "", "System.Management")]
    [InlineData("disklatency", "", "System.Management")]
    [InlineData("localaccounts", "", "Windows Principal")]
    [InlineData("defenderexclusions", "", "Registry is not supported")]
    [InlineData("envproxy", "", "Registry is not supported")]
    [InlineData("battery", "", "System.Management")]
    [InlineData("zombie", "", "kernel32")]
    [InlineData("pagefile", "", "psapi")]
    [InlineData("dhcpscope", "", "ServiceController")]
    [InlineData("adaccounts", "", "netapi32")]
    [InlineData("adreplication", "", "netapi32")]
    [InlineData("rootcerts", "", "trusted root certificate(s) right now", "OK")]
    public async Task Windows_only_check_comes_back_as_the_engine_error_off_Windows(string type, string setting, string text, string state = "Error")
    {
        var watchType = WatchTypeRegistry.Find(type)!;
        // A setting is written as "Key=Value" and split on '='. For example, "TaskName=Backup"
        // becomes the pair (TaskName, Backup) laid over the defaults.
        var config = setting.Length == 0 ? Config(type) : Config(type, (setting.Split('=')[0], setting.Split('=')[1]));
        // Validation must pass first, so any error that follows comes from the check itself and
        // not from a missing field.
        Assert.Null(WatchValidator.Validate(config, watchType.GetInfo()));

        var result = await WatchEngine.TestAsync(config, watchType, CancellationToken.None);

        // Every type but rootcerts is expected in the Error state. The text is looked for in
        // Error, or in Detail when Error is null, which is how the OK rootcerts case is checked.
        Assert.Equal(state, result.State);
        Assert.Contains(text, result.Error ?? result.Detail);
    }

    /// <summary>WMI dates carry the wall clock and the offset from UTC in minutes; anything else is no date.</summary>
    [Theory]
    [InlineData("20240131123000.000000+060", "2024-01-31T11:30:00.0000000Z")]
    [InlineData("20240131123000.250000-300", "2024-01-31T17:30:00.2500000Z")]
    [InlineData("20241231233000.000000-060", "2025-01-01T00:30:00.0000000Z")]
    [InlineData("20241331123000.000000+000", null)]
    [InlineData("20240131123000+000000000", null)]
    [InlineData("", null)]
    public void Wmi_date_is_read_as_utc(string text, string? expected) =>
        Assert.Equal(expected, Wmi.ParseDate(text)?.ToString("O"));

    /// <summary>repadmin's CSV gives one link per INFO row (quoted commas kept), counts ERROR rows and rows it can't read, and the links' failures and age make the problem pairs.</summary>
    [Fact]
    public async Task Repadmin_csv_is_read_into_links_and_failing_pairs_alert_on_the_second_check()
    {
        // The CSV has a header row, two readable INFO links, one INFO row too short to read, and
        // an ERROR row. The second link's quoted naming context contains commas and shows 3
        // failures. Parsing should give 2 links, 1 error row, 1 unparsed row and a seen header.
        const string csv = "showrepl_COLUMNS,Destination DSA Site,Destination DSA,Naming Context,Source DSA Site,Source DSA,Transport Type,Number of Failures,Last Failure Time,Last Success Time,Last Failure Status\r\n"
            + "showrepl_INFO,Site,DC1,\"DC=corp,DC=example\",Site,DC2,RPC,0,0,2024-01-31 11:00:00,0\r\n"
            + "showrepl_INFO,Site,DC1,\"CN=Configuration,DC=corp,DC=example\",Site,DC3,RPC,3,2024-01-31 11:50:00,2024-01-31 06:00:00,1722\r\n"
            + "showrepl_INFO,Site,DC4,too few\r\n"
            + "showrepl_ERROR,DC5,1722,\"The RPC server is unavailable.\"\r\n";
        // The zone is given as UTC so the CSV's clock times and the fixed now below are in one
        // zone.
        var parsed = RepadminCsv.Parse(csv, TimeZoneInfo.Utc);
        Assert.Equal((2, 1, 1, true), (parsed.Links.Count, parsed.ErrorRows, parsed.Unparsed, parsed.SawHeader));
        // Links[1] is the DC3 link. Its quoted naming context keeps its commas, and its last
        // status column becomes LastResult.
        Assert.Equal(("DC1", "DC3", "CN=Configuration,DC=corp,DC=example", 3L, 1722L),
            (parsed.Links[1].Destination, parsed.Links[1].Source, parsed.Links[1].NamingContext, parsed.Links[1].Failures, parsed.Links[1].LastResult));

        // The source says the machine is joined but is not a domain controller. It hands back the
        // canned CSV as repadmin's output, so no process is started.
        var source = new AdReplSource
        {
            IsJoined = () => true, IsDomainController = () => false, RepadminPath = () => "repadmin.exe", Zone = TimeZoneInfo.Utc,
            RunRepadmin = (_, _) => Task.FromResult(new BoundedProcessResult(0, csv, "", false, false)),
        };
        // With limits of 3 failures and 4 hours, the DC3 link crosses both: 3 failures meets the
        // limit, and its last success at 06:00 is 6 hours before the 12:00 now.
        var config = Config("adreplication", ("MaxFailures", "3"), ("MaxHours", "4"));
        var runtime = new ActiveDirectoryReplicationRuntime(config, source.ReadAsync);
        var ctx = Context(config);
        var now = new DateTimeOffset(2024, 1, 31, 12, 0, 0, TimeSpan.Zero);

        var first = await runtime.CheckAsync(ctx, now, CancellationToken.None);
        var second = await runtime.CheckAsync(ctx, now, CancellationToken.None);

        // Both checks see the same links, but only the second is ALERT, so one failing look alone
        // does not raise an alert.
        Assert.Equal(("OK", "ALERT"), (first.State, second.State));
        // The ERROR row is counted as one domain controller that could not be asked.
        Assert.Contains("1 domain controller(s) could not be asked", second.Detail);
        // FindProblems is static and can be checked on the parsed links alone. DC2's link, with no
        // failures and a success one hour old, is not a problem.
        var problem = Assert.Single(ActiveDirectoryReplicationRuntime.FindProblems(parsed.Links, now, 3, 4));
        Assert.Equal(("DC3", true, true), (problem.Source, problem.TooManyFailures, problem.TooOld));
    }

    /// <summary>A service snapshot: the first look is the baseline, then new services and changed accounts are reported; per-user copies are left out.</summary>
    [Fact]
    public async Task Services_snapshot_reports_a_new_service_and_a_changed_account()
    {
        var services = new List<ServicesProbe.ServiceInfo> { new("Spooler", "Print Spooler", "LocalSystem", "Auto", @"C:\Windows\spoolsv.exe") };
        var config = Config("services");
        var runtime = new ServicesChangedWatchType().Create(config, () => ServicesProbe.Summarize(services));
        var ctx = Context(config);

        var baseline = await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);
        // Spooler's account changes through a with-expression; it is the one changed service.
        services[0] = services[0] with { Account = @".\backdoor" };
        services.Add(new("Evil", "", "LocalSystem", "Auto", @"C:\x.exe"));
        // Two services are expected as new: Evil and the plain CDPUserSvc. The name with the
        // underscore suffix is left out as a per-user copy.
        services.Add(new("CDPUserSvc_1a2b3", "", "LocalSystem", "Auto", ""));
        services.Add(new("CDPUserSvc", "", "LocalSystem", "Auto", ""));
        var after = await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);

        Assert.Equal("OK", baseline.State);
        Assert.Equal(["w: 2 new Windows services installed", "w: 1 Windows service changed (account: 1)"], after.Events!.Select(e => e.Subject));
        // The mail body is HTML, so the arrow's '>' appears encoded as &gt;.
        Assert.Contains(@"runs as LocalSystem -&gt; .\backdoor", after.Events![1].Html);
    }

    /// <summary>A task whose definition changes is edited; one that only flips its switch is switched on or off.</summary>
    [Theory]
    [InlineData(true, "h2", "w: 1 scheduled task changed (1 edited, 0 switched on or off)", @"\Backup: definition edited")]
    [InlineData(false, "h1", "w: 1 scheduled task changed (0 edited, 1 switched on or off)", @"\Backup: switched off")]
    public async Task Scheduled_task_snapshot_tells_an_edit_from_a_switch(bool enabled, string hash, string subject, string line)
    {
        // The Defrag task under \Microsoft\Windows also changes its hash below, yet the subject
        // counts one task, so that change is expected to be left out.
        var tasks = new List<ScheduledTasksProbe.TaskInfo> { new(@"\Backup", true, "h1", "admin"), new(@"\Microsoft\Windows\Defrag", true, "d", "") };
        var config = Config("schedtasks");
        var runtime = new ScheduledTasksChangedWatchType().Create(config, () => ScheduledTasksProbe.Summarize(tasks, false));
        var ctx = Context(config);

        await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);
        // With hash h2 the definition differs, so the task counts as edited even though it stays
        // enabled. With h1 only Enabled flips, which counts as a switch.
        tasks[0] = tasks[0] with { Enabled = enabled, DefinitionHash = hash };
        tasks[1] = tasks[1] with { DefinitionHash = "changed" };
        var after = await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);

        var alert = Assert.Single(after.Events!);
        Assert.Equal(subject, alert.Subject);
        Assert.Contains(line, alert.Html);
    }

    /// <summary>Listening ports: one item per port whatever the address family, filtered to network-reachable and below the dynamic range when asked.</summary>
    [Theory]
    [InlineData(false, false, "tcp/80=System|tcp/135=svchost|tcp/50000=app")]
    [InlineData(true, false, "tcp/80=System|tcp/50000=app")]
    [InlineData(true, true, "tcp/80=System")]
    public void Listening_ports_are_summarised_per_port(bool networkOnly, bool ignoreHigh, string expected)
    {
        // Port 80 is listed twice, as it would be with one listener per address family, and must
        // come out once. 135 is flagged as not network-reachable and 50000 lies in the dynamic
        // range, so each filter drops one port.
        var listeners = new ListeningPortsProbe.Listener[] { new(80, true, 4), new(80, true, 4), new(135, false, 900), new(50000, true, 901) };
        var names = new Dictionary<int, string> { [4] = "System", [900] = "svchost", [901] = "app" };
        var items = ListeningPortsProbe.Summarize(listeners, networkOnly, ignoreHigh, pid => names[pid]);
        Assert.Equal(expected, string.Join("|", items.Select(i => $"{i.Key}={i.Detail}")));
    }

    /// <summary>
    /// The snapshot diff software and startup items use: items are "key=detail", "@scope" puts one in a
    /// user's hive and "!scope" marks that hive as read. A hive not read this time keeps its items;
    /// a value that failed to read keeps yesterday's copy.
    /// </summary>
    [Theory]
    [InlineData("a=1|b=1", "a=1|c=1", "2 program(s); 1 new, 1 removed, 0 changed")]
    [InlineData("a=1|b=1", "a=2|b=1", "2 program(s); 0 new, 0 removed, 1 changed")]
    [InlineData("!u|u1=1@u|m=1", "m=1", "2 program(s); 0 new, 0 removed, 0 changed")]
    [InlineData("!u|u1=1@u|m=1", "!u|m=1", "1 program(s); 0 new, 1 removed, 0 changed")]
    [InlineData("a=1|b=1", "a=?|b=1", "2 program(s); 0 new, 0 removed, 0 changed")]
    public async Task Snapshot_diff_reports_what_changed_and_keeps_what_could_not_be_read(string before, string after, string summary)
    {
        // Reads the test notation. "!u" makes a marker item saying hive u was read. "k=d@u" puts
        // item k with detail d in hive u. A detail of "?" marks the value as unreadable.
        static IReadOnlyList<SnapshotItem> Items(string text) => text.Split('|').Select(t =>
        {
            if (t[0] == '!') return new SnapshotItem("hive:" + t[1..], "", "", t[1..], IsMarker: true);
            var (keyDetail, scope) = t.Contains('@') ? (t[..t.IndexOf('@')], t[(t.IndexOf('@') + 1)..]) : (t, null);
            var (key, detail) = (keyDetail.Split('=')[0], keyDetail.Split('=')[1]);
            return new SnapshotItem(key, key, detail, scope, Unavailable: detail == "?");
        }).ToList();
        // The lambda captures current, so setting it again changes what the second check sees.
        var current = before;
        var runtime = new SnapshotRuntime(() => Items(current), new SnapshotOptions("program"));
        var ctx = Context(Config("software"));

        // The first check is the baseline; only the second result's Detail is asserted.
        await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);
        current = after;
        var result = await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);

        // In the hive cases, "!u|u1=1@u|m=1" followed by "m=1" means hive u was not read this
        // time, so u1 is kept and nothing is removed. Followed by "!u|m=1", the hive was read
        // without u1, so u1 counts as removed.
        Assert.Equal(summary, result.Detail);
    }

    /// <summary>Every ready-made event option turns into an eventlog watch that passes the eventlog type's own checks; an unknown option is refused.</summary>
    [Fact]
    public void Event_presets_become_valid_eventlog_watches()
    {
        // Each converted preset goes to the eventlog type's own Validate, so every preset's log
        // and ids must satisfy that type.
        var eventLog = new EventLogWatchType();
        foreach (var preset in EventPresetWatchType.Presets)
        {
            // The Count of 5 must pass through unchanged into the converted settings.
            var converted = EventPresetWatchType.ToEventLogConfig(Config("eventpreset", ("Preset", preset.Name), ("Count", "5")));
            Assert.Equal(("eventlog", preset.Log, preset.Ids, "5"), (converted.Type, converted.Settings["Log"], converted.Settings["EventIds"], converted.Settings["Count"]));
            Assert.Null(eventLog.Validate(converted));
        }
        // A preset name not among Presets is refused with the message asking for a choice.
        Assert.Equal("Choose what to be emailed about.", new EventPresetWatchType().Validate(Config("eventpreset", ("Preset", "renamed"))));
    }

    /// <summary>A latch half way to raising survives a new runtime through the watch's state; a corrupt state starts over.</summary>
    [Theory]
    [InlineData(false, LatchChange.Raised)]
    [InlineData(true, LatchChange.None)]
    public void Persistent_latches_carry_the_count_between_runtimes(bool corrupt, LatchChange expected)
    {
        var ctx = Context(Config("adreplication"));
        // The latches raise after 2 holds and clear after 1 miss. The first runtime records one
        // hold and saves the count into the context's state.
        var first = new PersistentLatches(2, 1);
        first.Load(ctx);
        first.Update("repl", true);
        first.Save(ctx);
        // Writing text that is not JSON under the "latches" key makes the next Load start from
        // zero.
        if (corrupt) ctx.State.Set("latches", "{not json");

        var next = new PersistentLatches(2, 1);
        next.Load(ctx);

        // With intact state, the saved hold plus this one make 2, so the latch raises. With
        // corrupt state this is the first hold, so nothing changes.
        Assert.Equal(expected, next.Update("repl", true));
    }

    /// <summary>Crashes: the first look is the baseline, later ones report new crashes of the named program; a window is reported once it has been frozen for the set number of checks.</summary>
    [Fact]
    public async Task App_crashes_after_the_baseline_and_a_window_frozen_for_two_checks_are_reported()
    {
        // The first crash, an hour before now, falls in the baseline. It is counted in the detail
        // but sends no email.
        var now = new DateTimeOffset(2024, 1, 31, 12, 0, 0, TimeSpan.Zero);
        var crashes = new List<CrashEvent> { new(1, now.UtcDateTime.AddHours(-1), 1000, "outlook.exe", "crash", "", "", "") };
        var responding = true;
        // Program "outlook" matches crashes named OUTLOOK.EXE whatever the case, while the excel
        // hang is not reported. NotRespondingChecks of 2 needs two checks in a row with the window
        // not responding.
        var config = Config("appcrash", ("Program", "outlook"), ("NotRespondingChecks", "2"), ("IncludeDetails", "true"));
        var runtime = new AppCrashRuntime(config, (_, _, _) => crashes.ToList(),
            () => new WindowSweep([new(7, "outlook", now, responding), new(8, "notepad", now, false)]));
        var ctx = Context(config);

        var baseline = await runtime.CheckAsync(ctx, now, CancellationToken.None);
        crashes.Add(new(2, now.UtcDateTime.AddMinutes(1), 1000, "OUTLOOK.EXE", "crash", "mso.dll", "0xc0000005", @"C:\o\outlook.exe"));
        crashes.Add(new(3, now.UtcDateTime.AddMinutes(1), 1002, "excel.exe", "hang", "", "", ""));
        // From here outlook's window stops responding. The next check only counts it, and the one
        // after reports it.
        responding = false;
        var crashed = await runtime.CheckAsync(ctx, now.AddMinutes(2), CancellationToken.None);
        var frozen = await runtime.CheckAsync(ctx, now.AddMinutes(3), CancellationToken.None);

        Assert.Equal(("OK", "ALERT", "ALERT"), (baseline.State, crashed.State, frozen.State));
        Assert.StartsWith("1 crash(es) or hang(s) in the last 24 hours (not reported); 2 window(s) visible", baseline.Detail);
        Assert.Equal(["w: OUTLOOK.EXE crashed"], crashed.Events!.Select(e => e.Subject));
        // IncludeDetails is on, so the module, code and path appear in the HTML.
        Assert.Contains("(module mso.dll, code 0xc0000005, C:\\o\\outlook.exe)", crashed.Events![0].Html);
        Assert.Equal(["w: outlook is not responding"], frozen.Events!.Select(e => e.Subject));
    }

    /// <summary>The event fields by position for a crash, a hang and an error report; error reports not about a program are left out.</summary>
    [Theory]
    [InlineData(1000, "app.exe|1.0|t|bad.dll|2.0|t|3221225477|off|pid|start|C:\\app.exe", "app.exe crash bad.dll 0xc0000005 C:\\app.exe")]
    [InlineData(1002, "app.exe|1.0|pid|start|end|C:\\app.exe", "app.exe hang   C:\\app.exe")]
    [InlineData(1001, "0|4|APPCRASH|Not available|0|app.exe|1.0|t|bad.dll|2.0|t|c0000005", "app.exe report bad.dll c0000005 ")]
    [InlineData(1001, "0|5|WindowsUpdateFailure3|Not available|0|x", null)]
    public void Crash_event_fields_are_read_by_position(int eventId, string properties, string? expected)
    {
        // The one field written 3221225477 becomes a uint so ToCrash receives a number there. The
        // expected text shows how ToCrash formats it.
        var values = properties.Split('|').Select(p => p == "3221225477" ? (object)3221225477u : p).ToList();
        // Fields are read by position for each event id: 1000 is a crash, 1002 a hang and 1001 an
        // error report. For 1001 the report type field decides whether the event is kept, and the
        // WindowsUpdateFailure3 report gives null.
        var crash = AppCrashRuntime.ToCrash(1, DateTime.UtcNow, eventId, values);
        Assert.Equal(expected, crash is null ? null : $"{crash.Program} {crash.Kind} {crash.Module} {crash.Code} {crash.Path}");
    }

    /// <summary>
    /// A hardware probe with no failing disks, no battery and no temperature. Only the BitLocker
    /// list, which the test replaces between checks, varies.
    /// </summary>
    private sealed class BitLockerProbe : IHardwareProbe
    {
        public List<(string Drive, bool Protected)> Drives = [];
        public IReadOnlyList<string> DisksPredictingFailure() => [];
        public BatteryReading Battery() => new(false, null, null);
        public double? TemperatureC() => null;
        public IReadOnlyList<(string Drive, bool Protected)> BitLocker() => Drives;
    }

    /// <summary>BitLocker: only a drive seen protected and then not is reported; one never seen protected is not.</summary>
    [Fact]
    public async Task BitLocker_switched_off_on_a_drive_that_was_protected_alerts()
    {
        // C: starts protected, while D: is never protected.
        var probe = new BitLockerProbe { Drives = [("C:", true), ("D:", false)] };
        var config = Config("hardware", ("CheckSmart", "false"), ("CheckBattery", "false"), ("CheckBitLocker", "true"));
        var runtime = new HardwareRuntime(config, probe);
        var ctx = Context(config);

        var first = await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);
        // C: comes back lower-case and unprotected. It still matches the earlier C:, so drive
        // names are compared regardless of case, and the detail uses the new spelling.
        probe.Drives = [("c:", false), ("D:", false)];
        var off = await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);

        Assert.Equal(("OK", "ALERT", "BitLocker off on c:"), (first.State, off.State, off.Detail));
        Assert.Equal(["w: BitLocker protection was switched off"], off.Events!.Select(e => e.Subject));
    }
}
