/*
 * Reads Active Directory replication state and turns it into alerts. AdReplSource.ReadAsync picks
 * where to read from. On a domain controller it queries MSAD_ReplNeighbor and maps the rows with
 * MapWmi. When that provider is missing or throws a COMException, or the machine is not a DC, it
 * runs repadmin.exe through BoundedProcess and hands the text to RepadminCsv.Parse. Every outside
 * step is an init-settable delegate, so any of them can be replaced.
 * ActiveDirectoryReplicationRuntime reads once per check, folds the links into per-pair problems
 * with FindProblems, and feeds "any problem" into a persisted latch whose Raised and Cleared
 * changes become alert events.
 */
using System.Runtime.InteropServices;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Turns "is Active Directory replication working?" into a plain answer, and says plainly
/// when it could not be asked at all.
///
/// On a domain controller the WMI provider (root\MicrosoftActiveDirectory, MSAD_ReplNeighbor) is
/// read first. Where that provider is missing or does not answer, and on a domain-joined PC that is
/// not a domain controller, repadmin.exe is run instead.</summary>
public sealed class AdReplSource
{
	/// <summary>
	/// Serves both as the process timeout in RunRepadmin and as the number in the timeout message,
	/// so the two stay in step.
	/// </summary>
	public const int RepadminSeconds = 90;

	/// <summary>A healthy forest's replication report goes well under this.</summary>
	public const int RepadminMaxChars = 512 * 1024;

	public const string WmiNamespace = @"root\MicrosoftActiveDirectory";

	/// <summary>
	/// Checked before every other delegate; a false answer ends ReadAsync with a
	/// WatchCheckException and no fallback.
	/// </summary>
	public Func<bool> IsJoined { get; init; } = AdsiDirectory.IsDomainJoined;

	/// <summary>Win32_ComputerSystem.DomainRole 4 or 5: a domain controller. Never run when the
	/// machine is not joined.</summary>
	public Func<bool> IsDomainController { get; init; } = DetectDomainController;

	/// <summary>The MSAD_ReplNeighbor rows of this domain controller. Used only on a DC that passed
	/// IsDomainController.</summary>
	public Func<List<Dictionary<string, object?>>> QueryWmi { get; init; } = QueryReplNeighbors;

	/// <summary>repadmin.exe /showrepl * /csv: the whole forest from one DC. Used on a joined PC
	/// that is not a DC, and on a DC whose WMI provider did not answer.</summary>
	public Func<string?> RepadminPath { get; init; } = FindRepadmin;

	/// <summary>
	/// The output cap is 512 * 1024 = 524,288 characters; ReadAsync turns the result's TimedOut and
	/// TooLarge flags into check errors.
	/// </summary>
	public Func<string, CancellationToken, Task<BoundedProcessResult>> RunRepadmin { get; init; }
		= (path, ct) => BoundedProcess.RunAsync(path, "/showrepl * /csv",
			TimeSpan.FromSeconds(RepadminSeconds), RepadminMaxChars, ct);

	/// <summary>
	/// Used only to turn repadmin's wall-clock times into offsets.
	/// </summary>
	public TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;

	/// <summary>
	/// Stamped as the destination of every WMI link, since those rows describe this machine's
	/// inbound partners.
	/// </summary>
	public string MachineName { get; init; } = Environment.MachineName;

	/// <summary>Domain controller -> WMI provider, with repadmin.exe as the fallback when the
	/// provider is missing or did not answer; joined non-DC -> repadmin.exe only.</summary>
	public async Task<AdReplReading> ReadAsync(CancellationToken ct)
	{
		if (!IsJoined()) throw new WatchCheckException("This PC isn't joined to a domain, so there is no Active Directory replication to check.");

		// Set only when the WMI attempt on a DC failed; it then prefixes either the "no repadmin"
		// error or the Via text of the repadmin reading.
		string? wmiProblem = null;
		bool domainController = false;
		// A COM or InvalidOperation failure here is swallowed and leaves domainController false,
		// so the machine is handled as a non-DC and goes to repadmin.
		try { domainController = await Task.Run(IsDomainController, ct).ConfigureAwait(false); }
		catch (Exception ex) when (ex is COMException or InvalidOperationException) { }

		if (domainController)
		{
			try
			{
				// Exceptions other than the two caught below leave ReadAsync and are handled by
				// the runtime's CheckAsync.
				var rows = await Task.Run(QueryWmi, ct).ConfigureAwait(false);
				var links = MapWmi(rows, MachineName);
				// The unreachable count is 0 because the WMI path never asks other DCs.
				return new(@"the Windows replication WMI provider on this domain controller (its own inbound partners)", links, 0);
			}
			catch (Wmi.NamespaceMissingException)
			{
				wmiProblem = "This domain controller doesn't offer the replication WMI provider";
			}
			catch (COMException ex)
			{
				wmiProblem = "The replication WMI provider on this domain controller didn't answer (" + WatchText.Clip(ex.Message, 100) + ")";
			}
		}

		// The error text depends on whether WMI was tried first: with wmiProblem set it reads
		// "<WMI reason>, and repadmin.exe isn't installed here either."
		var repadmin = RepadminPath()
			?? throw new WatchCheckException(wmiProblem is null
				? "This PC isn't a domain controller and repadmin.exe isn't installed here, so replication can't be checked. "
				+ "Install the Active Directory tools (RSAT: AD DS and AD LDS Tools), or put this watch on a domain controller."
				: wmiProblem + ", and repadmin.exe isn't installed here either.");
		BoundedProcessResult run;
		// Only a start failure (Win32Exception) is reworded here; other exceptions propagate to
		// CheckAsync.
		try { run = await RunRepadmin(repadmin, ct).ConfigureAwait(false); }
		catch (System.ComponentModel.Win32Exception ex)
		{ throw new WatchCheckException("repadmin.exe couldn't be started: " + WatchText.Clip(ex.Message, 120)); }

		if (run.TimedOut) throw new WatchCheckException($"repadmin.exe didn't finish within {RepadminSeconds} seconds.");
		// 524,288 / 1024 gives "512 KB" in the message.
		if (run.TooLarge) throw new WatchCheckException($"repadmin.exe printed more than {RepadminMaxChars / 1024} KB, which is more than this watch reads.");
		var parsed = RepadminCsv.Parse(run.Output, Zone);
		// An empty result is accepted only when the header was seen and no INFO row failed to
		// parse. Header plus only ERROR rows returns zero links with the error count; no header,
		// or one unreadable row, is an error.
		if (parsed.Links.Count == 0 && (!parsed.SawHeader || parsed.Unparsed > 0))
		{
			// Prefers the error stream, falls back to standard output, clipped to 160 characters.
			var why = WatchText.Clip(run.Errors.Length > 0 ? run.Errors : run.Output, 160);
			throw new WatchCheckException($"repadmin.exe gave no replication information (exit code {run.ExitCode})" + (why.Length > 0 ? ": " + why : "."));
		}
		// The parser's ERROR row count becomes the reading's unreachable count, which CheckAsync
		// reports as DCs that could not be asked.
		return new((wmiProblem is null ? "" : wmiProblem + "; ") + "repadmin.exe (all domain controllers)", parsed.Links, parsed.ErrorRows);
	}

	/// <summary>Turns one MSAD_ReplNeighbor row per partnership into a link.</summary>
	public static List<AdReplLink> MapWmi(IEnumerable<Dictionary<string, object?>> rows, string destination)
	{
		var links = new List<AdReplLink>();
		// Shares the parser's 5000-row cap; rows past it are dropped here without being counted.
		foreach (var row in rows.Take(RepadminCsv.MaxRows))
		{
			var from = AdValue.Text(row.GetValueOrDefault("SourceDsaCN"));
			// When the CN is empty, the partner name is taken from the parent common name of its
			// DN, and "(unknown)" is used if that is empty too.
			if (from.Length == 0) from = AdText.ParentCommonName(AdValue.Text(row.GetValueOrDefault("SourceDsaDN")));
			var success = Wmi.ParseDate(row.GetValueOrDefault("TimeOfLastSyncSuccess"));
			// Failures are clamped to at least 0. A success date is kept only when its year is
			// after 1990, with a zero offset, so missing dates become null and never count as too
			// old in FindProblems. The last argument is true only for a boxed true.
			links.Add(new(destination,
				WatchText.Clip(from.Length == 0 ? "(unknown)" : from, 100),
				WatchText.Clip(AdValue.Text(row.GetValueOrDefault("NamingContextDN")), 200),
				Math.Max(0, ToLong(row.GetValueOrDefault("NumConsecutiveSyncFailures"))),
				success is { Year: > 1990 } t ? new DateTimeOffset(t, TimeSpan.Zero) : null,
				ToLong(row.GetValueOrDefault("LastSyncResult")),
				row.GetValueOrDefault("IsDeletedSourceDsa") is true));
		}
		return links;
	}

	/// <summary>A provider value as a number; null, DBNull or anything Convert.ToInt64 can't read
	/// gives 0.</summary>
	static long ToLong(object? value)
	{
		// Example: "8456" gives 8456 and "abc" gives 0; a value beyond long's range overflows and
		// also gives 0.
		try { return value is null or DBNull ? 0 : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture); }
		catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return 0; }
	}

	static bool DetectDomainController()
	{
		// DomainRole: 0 standalone workstation, 1 member workstation, 2 standalone server,
		// 3 member server, 4 backup domain controller, 5 primary domain controller.
		var computer = Wmi.Query(@"root\cimv2", "SELECT DomainRole FROM Win32_ComputerSystem", ["DomainRole"]);
		// An empty query result means not a DC; roles 4 and 5 count.
		return computer.Count > 0 && ToLong(computer[0].GetValueOrDefault("DomainRole")) >= 4;
	}

	/// <summary>The replication state per inbound partner, in one query. The IsDeletedSourceDsa
	/// column tells a partner that is going away from a real one.</summary>
	static List<Dictionary<string, object?>> QueryReplNeighbors()
		=> Wmi.Query(WmiNamespace,
			"SELECT SourceDsaCN, SourceDsaDN, NamingContextDN, LastSyncResult, NumConsecutiveSyncFailures, TimeOfLastSyncSuccess, TimeOfLastSyncAttempt, IsDeletedSourceDsa FROM MSAD_ReplNeighbor",
			[
				"SourceDsaCN", "SourceDsaDN", "NamingContextDN", "LastSyncResult",
				"NumConsecutiveSyncFailures", "TimeOfLastSyncSuccess", "TimeOfLastSyncAttempt",
				"IsDeletedSourceDsa",
			]);

	/// <summary>
	/// Looks only in the system directory, with no PATH search.
	/// </summary>
	static string? FindRepadmin()
	{
		var path = Path.Combine(Environment.SystemDirectory, "repadmin.exe");
		return File.Exists(path) ? path : null;
	}
}

public sealed class ActiveDirectoryReplicationWatchType : IWatchType
{
	public string Type => "adreplication";

	public WatchTypeInfo GetInfo() => new(
		Type,
		"Active Directory replication is failing",
		"Email when domain controllers stop replicating with each other: a partner has failed several times in a row, or has not replicated for hours.",
		600,
		120,
		[
			new("MaxFailures", "Alert when a partner has failed this many times in a row", "Number", "1", null, null, true, 1, 1000),
			new("MaxHours", "Or when the last success is older than (hours)", "Number", "4", null, "Between sites replication can legitimately be scheduled a few hours apart: keep this above your slowest site link.", true, 1, 720),
			new("IncludeNames", "Include the domain controller names in the email", "Bool", "true", null, "Server names leave this PC through the SOLMEVIO email relay.", false, null, null),
		],
		"Picks its source by itself and says which in the state text: on a domain controller it reads the "
		+ "Windows replication WMI provider (only that DC's own inbound partners); on any other domain-joined "
		+ "PC it runs the Windows tool repadmin.exe /showrepl * /csv (all domain controllers), which needs the "
		+ "Active Directory tools (RSAT) installed. Nothing is changed. It is reported when the problem is "
		+ "still there at the next check, and once more when it clears; the email gives the server names "
		+ "(if switched on) and the Windows error numbers only.");

	/// <summary>
	/// Accepts every config; out-of-range settings are clamped in the runtime's constructor
	/// instead.
	/// </summary>
	public string? Validate(WatchConfig config) => null;

	/// <summary>
	/// Passing null makes the runtime build a default AdReplSource.
	/// </summary>
	public IWatchRuntime CreateRuntime(WatchConfig config) => new ActiveDirectoryReplicationRuntime(config, null);
}

public sealed class ActiveDirectoryReplicationRuntime : IWatchRuntime
{
	/// <summary>
	/// One latch key covers the whole forest, so one alert is raised and cleared for all pairs
	/// together.
	/// </summary>
	const string LatchKey = "repl";
	readonly Func<CancellationToken, Task<AdReplReading>> _read;
	readonly int _maxFailures;
	readonly int _maxHours;
	readonly bool _names;
	readonly PersistentLatches _latch = new(2, 1);

	public ActiveDirectoryReplicationRuntime(WatchConfig config, Func<CancellationToken, Task<AdReplReading>>? read = null)
	{
		var s = new WatchSettings(config);
		// Example: MaxFailures 0 becomes 1, and MaxHours 1000 becomes 720.
		_maxFailures = Math.Clamp(s.Int("MaxFailures", 1), 1, 1000);
		_maxHours = Math.Clamp(s.Int("MaxHours", 4), 1, 720);
		_names = s.Bool("IncludeNames", true);
		_read = read ?? new AdReplSource().ReadAsync;
	}

	public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
	{
		AdReplReading reading;
		// A failed read returns before the latch is loaded, so the latch state from the last good
		// check stays unchanged.
		try { reading = await _read(ct).ConfigureAwait(false); }
		catch (WatchCheckException ex) { return WatchCheckResult.Error(ex.Message); }
		catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException or IOException or System.ComponentModel.Win32Exception)
		{ return WatchCheckResult.Error("Replication state couldn't be read: " + WatchText.Clip(ex.Message, 200)); }

		// Load must come before Update and Save after it, so the latch state carries over between
		// checks through ctx.
		_latch.Load(ctx);
		var problems = FindProblems(reading.Links, now, _maxFailures, _maxHours);
		var change = _latch.Update(LatchKey, problems.Count > 0);
		_latch.Save(ctx);

		// Unique domain controllers on either end of a link, not rows.
		var pairs = reading.Links.Select(l => l.Destination).Concat(reading.Links.Select(l => l.Source)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
		var status = $"Checked {reading.Links.Count} replication link(s) between {pairs} domain controller(s) using {reading.Via}.";
		if (reading.Unreachable > 0) status += $" {reading.Unreachable} domain controller(s) could not be asked.";

		var events = new List<WatchEvent>();
		// Only the Raised and Cleared transitions send email; any other change adds no event.
		switch (change)
		{
			case LatchChange.Raised:
				events.Add(WatchText.Alert(ctx, "Active Directory replication is failing", ProblemLines(problems)));
				break;
			case LatchChange.Cleared:
				events.Add(WatchText.Alert(ctx, "Active Directory replication is working again", null));
				break;
		}

		// An active latch makes the result an alert. Problems seen before the latch turns on give
		// Ok with a note, matching the "still there at the next check" wording.
		if (_latch.IsActive(LatchKey))
			return WatchCheckResult.Alert(status + " " + SecurityLines.Plural(problems.Count, "partner pair has", "partner pairs have") + " a problem.", events);
		if (problems.Count > 0)
			return WatchCheckResult.Ok(status + " A problem was seen; it is reported if it is still there at the next check.", events);
		return WatchCheckResult.Ok(status + " All replicating normally.", events);
	}

	List<string> ProblemLines(List<AdReplProblem> problems)
	{
		var lines = new List<string>();
		// With names on, each pair becomes one line, such as "B -> A: 3 failure(s) in a row; last
		// result 8456", and the list goes through WatchText.Capped with 10.
		if (_names) lines.AddRange(WatchText.Capped(problems.Select(p =>
		{
			var why = new List<string>();
			if (p.TooManyFailures) why.Add($"{p.Failures} failure(s) in a row");
			if (p.TooOld && p.SinceSuccess is { } since) why.Add("last success " + WatchText.Duration(since) + " ago");
			return $"{p.Source} -> {p.Destination}: {string.Join(", ", why)}; last result {p.LastResult}";
		}).ToList(), 10));
		else lines.Add(SecurityLines.Plural(problems.Count, "pair of domain controllers", "pairs of domain controllers") + " affected. Turn on 'Include the domain controller names' to see which.");

		// Zero results are dropped; the rest are de-duplicated, sorted ascending and limited to
		// 10.
		var codes = problems.Where(p => p.LastResult != 0).Select(p => p.LastResult).Distinct().OrderBy(c => c).Take(10).ToList();
		if (codes.Count > 0) lines.Add("Windows error numbers: " + string.Join(", ", codes));
		return lines;
	}

	/// <summary>
	/// Example with maxFailures 1 and maxHours 4, for one pair: NC1 has 3 failures, NC2 has 0
	/// failures and a success 6 h ago. tooMany is [NC1] and tooOld is [NC2], so NC1 is worst, both
	/// flags are set, failures is 3 and the age is 6 h.
	/// </summary>
	public static List<AdReplProblem> FindProblems(IEnumerable<AdReplLink> links, DateTimeOffset now, int maxFailures, int maxHours)
	{
		var limit = TimeSpan.FromHours(maxHours);
		var problems = new List<AdReplProblem>();
		// One entry per direction per naming context; one problem per pair of DCs is enough to
		// email about, and says which naming context was worst.
		foreach (var group in links.Where(l => !l.Ignored).GroupBy(l => (Destination: l.Destination.ToLowerInvariant(), Source: l.Source.ToLowerInvariant())))
		{
			var tooMany = group.Where(l => l.Failures >= maxFailures).ToList();
			// Strictly greater, so a success exactly maxHours ago is not too old; links with no
			// known success never count.
			var tooOld = group.Where(l => l.LastSuccess is { } s && now - s > limit).ToList();
			if (tooMany.Count == 0 && tooOld.Count == 0) continue;
			var worst = (tooMany.Count > 0 ? tooMany : tooOld).OrderByDescending(l => l.Failures).First();
			// Failures is the group maximum, and the age is the oldest among too-old links, not
			// taken from the worst link.
			problems.Add(new(worst.Destination, worst.Source, group.Max(l => l.Failures),
				worst.LastResult, tooOld.Count > 0 ? tooOld.Max(l => now - l.LastSuccess!.Value) : null, tooMany.Count > 0, tooOld.Count > 0));
		}
		// Case-insensitive ordering by source and then destination keeps the email lines stable
		// from one check to the next.
		return problems.OrderBy(p => p.Source, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Destination, StringComparer.OrdinalIgnoreCase).ToList();
	}
}
