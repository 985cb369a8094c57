/*
 * Defines a watch that checks linked servers, and its runtime. The runtime reads the linked server
 * names from sys.servers, filters them by the include and exclude lists, and keeps at most 200. It
 * then tests each one, at most three at a time, all under one shared deadline. Each server's pass
 * or fail is fed to its own AlertLatch; the latches are restored from the watch state as JSON and
 * saved back after every check. Servers whose latch newly raises or clears become "Stopped
 * working" and "Works again" emails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Email when a linked server stops answering (a changed password, a down remote server, a firewall) and when it works again.
/// </summary>
public sealed class SqlLinkedServerWatchType : IWatchType
{
    public string Type => "sql.linkedserver";

    public WatchTypeInfo GetInfo()
    {
        string type = Type;
        string title = "SQL Server: linked server failing";
        string description = "Email when a linked server stops answering (a changed password, a down remote server, a firewall), and when it works again.";
        int defaultInterval = 300;
        int minimumInterval = 60;
        List<WatchField> fields = new List<WatchField> { SqlWatchFields.Server() };
        fields.Add(new WatchField("Include", "Only these linked servers (one per line)", "MultiLine", "", null, "Optional. Leave empty to test every linked server."));
        fields.Add(new WatchField("Exclude", "Ignore these linked servers (one per line)", "MultiLine", "", null, "Optional."));
        // The 1 and 60 passed here match the clamp the runtime applies to TimeoutSeconds.
        fields.Add(new WatchField("TimeoutSeconds", "Give each test this long (seconds)", "Number", "20", null, (string?)null, false, new int?(1), new int?(60)));
        fields.Add(new WatchField("FailChecks", "Alert after this many failed checks in a row", "Number", "2", null, (string?)null, false, new int?(1), new int?(100)));
        fields.Add(new WatchField("IncludeDetails", "Include the error text in the email", "Bool", "false", null, "Error text can contain host names and login names and leaves this PC through the SOLMEVIO email relay. Off: the email only says that it failed."));
        List<WatchField> fieldList = fields;
        string runsUnder = "Runs SQL Server's own sp_testlinkedserver for each linked server, so the SQL Server being watched really connects to every linked server (three at a time). Linked server names are always shown. Needs a login that may run sp_testlinkedserver (every login can by default).";
        return new WatchTypeInfo(type, title, description, defaultInterval, minimumInterval, fieldList, runsUnder);
    }

    /// <summary>
    /// Every configuration is accepted; the runtime clamps out-of-range numbers instead of
    /// rejecting them.
    /// </summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlLinkedServerRuntime(config);
}

/// <summary>
/// Tests every linked server with the server's own sp_testlinkedserver.
/// </summary>
public sealed class SqlLinkedServerRuntime : SqlHealthRuntime
{
    private const string StateKey = "linkedServers";

    /// <summary>
    /// At most this many linked servers are tested; the rest of the list is ignored.
    /// </summary>
    public const int MaxServers = 200;

    /// <summary>
    /// How many linked servers are tested at the same time.
    /// </summary>
    public const int Concurrency = 3;

    /// <summary>
    /// Built from the Include setting by SqlHealth.NameLines; when it is empty, no include filter
    /// applies.
    /// </summary>
    private readonly HashSet<string> _include;
    private readonly HashSet<string> _exclude;
    private readonly int _timeout;
    private readonly int _failChecks;
    private readonly TimeSpan _budget;
    /// <summary>
    /// Takes a linked server name, a timeout in seconds and a token. It returns null when the
    /// server passed, or the text explaining why it failed.
    /// </summary>
    private readonly Func<string, int, CancellationToken, Task<string>> _test;

    public const string ListSql = "SELECT name FROM sys.servers WHERE is_linked = 1 ORDER BY name";

    /// <summary>
    /// The query, test and budget parameters can be supplied to replace the live SQL calls and the
    /// 90-second default deadline.
    /// </summary>
    public SqlLinkedServerRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null, Func<string, int, CancellationToken, Task<string>>? test = null, TimeSpan? budget = null)
        : base(config, query)
    {
        WatchSettings settings = new WatchSettings(config);
        _include = SqlHealth.NameLines(settings.Str("Include", ""));
        _exclude = SqlHealth.NameLines(settings.Str("Exclude", ""));
        // Clamped so any saved value still works: 0 becomes 1 and 300 becomes 60.
        _timeout = Math.Clamp(settings.Int("TimeoutSeconds", 20), 1, 60);
        // 0 becomes 1 and 500 becomes 100; this is the number of failures in a row each latch
        // needs.
        _failChecks = Math.Clamp(settings.Int("FailChecks", 2), 1, 100);
        _budget = budget ?? TimeSpan.FromSeconds(90.0);
        // Copied into a local so the default test lambda captures the server as it is at
        // construction.
        string server = ServerConfig;
        _test = test ?? new Func<string, int, CancellationToken, Task<string>>(async (string name, int seconds, CancellationToken ct) =>
        {
            try
            {
                return await WatchSql.TestLinkedServerAsync(server, name, seconds, ct);
            }
            catch (InvalidOperationException ex)
            {
                // Turned into a WatchCheckException, which RunOneAsync rethrows. That fails the
                // whole check instead of being recorded as this one linked server's failure.
                throw new WatchCheckException(ex.Message);
            }
        });
    }

    protected override string Permission => "permission to read sys.servers and run sp_testlinkedserver";

    protected override async Task<WatchCheckResult> CheckCoreAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        DataTable table = await QueryAsync(ListSql, ct);
        // Blank names are dropped before the filters, and Take(MaxServers) runs after them. So
        // with 250 linked servers and no Include list, the first 200 by name, from ORDER BY name,
        // are tested.
        List<string> names = (from r in Enumerable.Cast<DataRow>(table.Rows)
                              select WatchSql.Str(r[0]) into n
                              where n.Length > 0 && (_include.Count == 0 || _include.Contains(n)) && !_exclude.Contains(n)
                              select n).ToList().Take(MaxServers)
            .ToList();
        // Latches are built only for the names tested this round. A linked server that leaves the
        // list therefore also leaves the saved state.
        Dictionary<string, AlertLatch> latches = LoadLatches(ctx.State.Get(StateKey), names);
        // A single linked source acts as the deadline for the whole list: it cancels when the
        // caller's token does or once _budget has passed, whichever comes first.
        CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(_budget);
        try
        {
            // Written from several tasks at once, hence the concurrent dictionary. A name with no
            // key got no result this round, because it never got a turn or was cut off.
            ConcurrentDictionary<string, string?> errors = new ConcurrentDictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            using SemaphoreSlim gate = new SemaphoreSlim(Concurrency);
            // Every task starts here at once; the semaphore decides which three actually run their
            // test at any moment.
            Task[] tasks = (from name in names
                            select RunOneAsync(name)).ToArray();
            await Task.WhenAll(tasks);
            async Task RunOneAsync(string name)
            {
                try
                {
                    // Waits on the deadline token, so a server still queued when the budget runs
                    // out gives up instead of waiting on.
                    await gate.WaitAsync(budget.Token);
                }
                catch (OperationCanceledException)
                {
                    // The deadline came first: this one never got its turn.
                    return;
                }

                try
                {
                    // A test that returns null passed; any text is why that linked server failed.
                    errors[name] = await _test(name, _timeout, budget.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The whole-list deadline: not a result for this one.
                }
                catch (WatchCheckException)
                {
                    throw;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // An unexpected failure on one test is that linked server's outcome, not the whole watch's.
                    errors[name] = string.IsNullOrWhiteSpace(ex.Message) ? "failed" : ex.Message;
                }
                finally
                {
                    // Reached only after the gate was taken, so each Release pairs with one
                    // successful WaitAsync.
                    gate.Release();
                }
            }
            // The lookup gives true for a failure, false for a pass, and null for a name with no
            // result. A linked server cut off by the deadline therefore reaches AlertLatch.Apply
            // as null, not as a pass or a failure.
            AlertLatch.Change change = AlertLatch.Apply(latches, name => errors.TryGetValue(name, out var error) ? error is not null : null);
            // Saved as name to [1 or 0 for Active, Run], the shape LoadLatches reads back: a
            // firing latch with Run 3 is stored as [1, 3].
            ctx.State.Set(StateKey, System.Text.Json.JsonSerializer.Serialize(latches.ToDictionary(
                kv => kv.Key,
                kv => new[] { kv.Value.Active ? 1 : 0, kv.Value.Run })));
            List<WatchEvent> events = new List<WatchEvent>();
            // The error text is shown only when IncludeDetails is on and the server returned text,
            // clipped to 160 characters. Otherwise the line is just "name: failed".
            events.AddRange(WatchText.Reports(ctx, "Stopped working: ", change.Raised, name => IncludeDetails && errors.TryGetValue(name, out var error) && error is not null ? name + ": " + WatchText.Clip(error, 160) : name + ": failed"));
            events.AddRange(WatchText.Reports(ctx, "Works again: ", change.Cleared));
            // The count is of names picked for testing this round, including any the deadline left
            // without a result.
            return new WatchCheckResult(change.Active.Count > 0 ? WatchStates.Alert : WatchStates.Ok, $"{names.Count} linked server(s) tested, {change.Active.Count} failing", events.Count > 0 ? events : null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The whole-list deadline passed with tests still running: report that the list couldn't be gone round rather than declaring any linked server failing.
            return new WatchCheckResult(WatchStates.Error, $"stopped after {_budget.TotalSeconds:0} seconds, the remaining linked servers went untested");
        }
        finally
        {
            // Disposed on every path, including when a check ends by exception.
            budget.Dispose();
        }
    }

    /// <summary>
    /// Restores each linked server's latch from the saved state: whether it was firing and its run of checks so far.
    /// </summary>
    private Dictionary<string, AlertLatch> LoadLatches(string? json, List<string> names)
    {
        Dictionary<string, int[]> record;
        try
        {
            // Null or empty state, malformed JSON, and JSON that deserializes to null all give an
            // empty record, so every latch starts fresh.
            record = (string.IsNullOrEmpty(json) ? new Dictionary<string, int[]>() : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int[]>>(json)) ?? new Dictionary<string, int[]>();
        }
        catch (System.Text.Json.JsonException)
        {
            record = new Dictionary<string, int[]>();
        }

        Dictionary<string, AlertLatch> latches = new Dictionary<string, AlertLatch>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in names)
        {
            // Each latch is built with the current FailChecks value before any saved state is
            // applied.
            AlertLatch latch = new AlertLatch(_failChecks, 1);
            // Searched case-insensitively, because the deserialized dictionary compares keys by
            // exact case.
            int[] saved = (from kv in record
                           where kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase)
                           select kv.Value).FirstOrDefault();
            // Entries of any other length are ignored and the latch stays as built. A first value
            // of 1 means firing; any other value means not.
            if (saved?.Length == 2)
            {
                latch.Restore(saved[0] == 1, saved[1]);
            }

            latches[name] = latch;
        }

        return latches;
    }
}
