using System.ComponentModel;
using System.Runtime.InteropServices;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Alert when Windows is close to running out of committed memory, or the paging file is nearly full.
/// This is not a "RAM is low" rule. RAM being free is normal and good. What hurts is trying to use more than exists (RAM
/// plus paging file): then programs are refused memory even though Task Manager still shows plenty free, and the PC
/// slows to a crawl paging to disk. The decisive numbers come from one Win32 call: CommitTotal and CommitLimit.
/// CommitLimit already includes RAM AND the current paging file size, so the comparison needs no further arithmetic.
/// The paging file reading comes from a different place (Win32_PageFileUsage).</summary>
public sealed class PagefileWatchType : IWatchType
{
	public string Type => "pagefile";
	public WatchTypeInfo GetInfo() => new(
		Type: Type,
		DisplayName: "Memory commit / paging file nearly full",
		Description: "Email when the PC is close to running out of committed memory (RAM plus paging file), or when the paging file itself is nearly full.",
		DefaultCheckSeconds: 60 * 60,
		MinCheckSeconds: 60 * 10,
		Fields:
		[
			new WatchField("CommitPercent", "Committed memory is at or above (%)", "Number", "90", null,
				"Committed bytes against the commit limit, as in Task Manager's Performance tab ('Committed'). Recovery is reported 3 points lower.",
				Required: true, Min: 10, Max: 100),
			new WatchField("ConsecutiveChecks", "...for (checks in a row)", "Number", "3", null, "A short spike is not reported.",
				Required: false, Min: 1, Max: 100),
			new WatchField("PagefilePercent", "Also: the paging file is more than (% used)", "Number", "0", null,
				"0 turns this off. A PC without a paging file is skipped.", Required: false, Min: 0, Max: 100),
			new WatchField("IncludeNames", "Name the biggest memory user in the email", "Bool", "true", null,
				"Program names only; they leave this PC through the SOLMEVIO email relay. Turn off if program names are sensitive."),
		],
		Notice: "Nothing is changed. Reading each program's memory can be refused for protected programs; those are left out of the 'biggest user' line.");

	public string? Validate(WatchConfig config) => null;
	public IWatchRuntime CreateRuntime(WatchConfig config) => new PagefileRuntime(config, null, null, null);
}

/// <summary>The reads are optional delegates, left null to use the real ones. The committed-memory alert and the paging
/// file alert are two conditions in one set, each under its own key.</summary>
public sealed class PagefileRuntime : IWatchRuntime
{
	readonly int _commit;
	readonly int _pagefile;
	readonly ConditionSet _conditions;
	readonly bool _names;
	readonly Func<CommitReading> _readCommit;
	readonly Func<PageFileReading?> _readPageFile;
	readonly Func<IReadOnlyList<MemoryUser>> _readUsers;

	public PagefileRuntime(
		WatchConfig config,
		Func<CommitReading>? readCommit = null,
		Func<PageFileReading?>? readPageFile = null,
		Func<IReadOnlyList<MemoryUser>>? readUsers = null)
	{
		WatchSettings s = new(config);
		// Values outside the field ranges are clamped instead of rejected, so a bad setting still
		// gives a working watch.
		_commit = Math.Clamp(s.Int("CommitPercent", 90), 10, 100);
		_pagefile = Math.Clamp(s.Int("PagefilePercent", 0), 0, 100);
		_names = s.Bool("IncludeNames", true);
		_conditions = new(Math.Clamp(s.Int("ConsecutiveChecks", 3), 1, 100), 2);
		_readCommit = readCommit ?? CommitCounters.ReadCommit;
		_readPageFile = readPageFile ?? CommitCounters.ReadPageFile;
		_readUsers = readUsers ?? CommitCounters.ReadUsers;
	}

	public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
	{
		CommitReading commit;
		PageFileReading? page = null;
		try
		{
			// Both reads block, so they run on the thread pool. The token only prevents a read
			// that has not started yet.
			commit = await Task.Run(_readCommit, ct);
			// The paging file is queried only when its alert is turned on.
			if (_pagefile > 0) page = await Task.Run(_readPageFile, ct);
		}
		catch (Exception e) when (e is Win32Exception or InvalidOperationException or System.Runtime.InteropServices.COMException or Wmi.NamespaceMissingException)
		{
			return WatchCheckResult.Error("Couldn't read the memory use: " + WatchText.Clip(e.Message, 160));
		}

		// With no commit limit a percentage would divide by zero.
		if (commit.LimitBytes <= 0) return WatchCheckResult.Error("Windows reported no commit limit.");

		// For example, 14 GB committed of a 16 GB limit is 87.5%, which prints as "88".
		double percent = commit.CommitBytes * 100d / commit.LimitBytes;
		List<string> lines = [$"committed {Gb(commit.CommitBytes)} of {Gb(commit.LimitBytes)} ({percent:0}%, limit {_commit}%)"];
		List<WatchEvent> events = [];

		// This is hysteresis. With a limit of 90 the alert is raised at 90% and clears only below
		// 87%, so a reading hovering around 90 does not flap.
		int threshold = _conditions.IsActive("commit") ? _commit - 3 : _commit;
		switch (_conditions.Update("commit", percent >= threshold))
		{
			case LatchChange.Raised:
				List<string> p = [lines[0], "When it reaches the limit Windows refuses memory to programs, even if Task Manager still shows free RAM."];
				if (_names) try
					{
						// ReadUsers already returns at most ten programs, largest first. Only
						// three are named in the email.
						List<MemoryUser> users = (await Task.Run(_readUsers, ct)).OrderByDescending(u => u.PrivateBytes).Take(3).ToList();
						if (users.Count > 0) p.Add("Biggest memory users: " + string.Join(", ", users.Select(u => WatchText.Clip(u.Name, 60) + " (" + Gb(u.PrivateBytes) + ")")));
					}
					catch (Exception e) when (e is Win32Exception or InvalidOperationException) { /* the alert goes out without names */ }
				events.Add(WatchText.Alert(ctx, $"committed memory is at {percent:0}% of the limit", p));
				break;
			case LatchChange.Cleared:
				events.Add(WatchText.Alert(ctx, $"committed memory is back to {percent:0}%", [lines[0]]));
				break;
		}

		// page is null when Win32_PageFileUsage returns no rows.
		if (_pagefile > 0)
		{
			// A zero size would divide by zero below. It is reported the same way as having no
			// paging file.
			if (page is { SizeMb: > 0 } pf)
			{
				double pct = pf.UsedMb * 100d / pf.SizeMb;
				lines.Add($"paging file {pct:0}% used ({pf.UsedMb:N0} of {pf.SizeMb:N0} MB, limit {_pagefile}%)");
				// The paging file uses the same 3-point hysteresis. With a limit of 80 it raises
				// above 80 and clears at 77 or lower.
				int pageThreshold = _conditions.IsActive("page") ? _pagefile - 3 : _pagefile;
				switch (_conditions.Update("page", pct > pageThreshold))
				{
					case LatchChange.Raised:
						events.Add(WatchText.Alert(ctx, $"the paging file is {pct:0}% used", [lines[^1]]));
						break;
					case LatchChange.Cleared:
						events.Add(WatchText.Alert(ctx, $"the paging file is back to {pct:0}% used", [lines[^1]]));
						break;
				}
			}
			else lines.Add("no paging file on this PC");
		}

		// The state stays "ALERT" while either condition is still latched, even on a check that
		// sends no email.
		string state = _conditions.AnyActive ? "ALERT" : "OK";
		// Only the first character is upper-cased. lines[0] always starts with "committed", so it
		// is never empty.
		return new(state, char.ToUpperInvariant(lines[0][0]) + string.Join("; ", lines).Substring(1), events);
	}

	/// <summary>
	/// 1 &lt;&lt; 30 is bytes per GiB. For example, 1,610,612,736 bytes prints as "1.5 GB".
	/// </summary>
	static string Gb(long bytes) => $"{bytes / (double)(1 << 30):0.0} GB";
}

/// <summary>Memory use of one program, summed over its processes.</summary>
public sealed record MemoryUser(string Name, long PrivateBytes);

/// <summary>Memory readings from Windows.</summary>
public static class CommitCounters
{
	[System.Runtime.InteropServices.DllImport("psapi.dll", SetLastError = true)]
	static extern bool GetPerformanceInfo(out PerformanceInformation info, int size);

	/// <summary>Throws when Windows refuses the call.</summary>
	public static CommitReading ReadCommit()
	{
		// The struct size is passed so Windows can check that the layout matches.
		if (!GetPerformanceInfo(out PerformanceInformation info, Marshal.SizeOf<PerformanceInformation>()))
			throw new InvalidOperationException("Windows would not report memory use.");
		// GetPerformanceInfo counts commit in pages, so both values are scaled to bytes. With
		// 4096-byte pages, a CommitLimit of 4,194,304 pages is 16 GB.
		long page = (long)info.PageSize;
		return new((long)info.CommitTotal * page, (long)info.CommitLimit * page);
	}

	/// <summary>Null when Windows reports no paging file; sizes and usage are summed over all paging files.</summary>
	public static PageFileReading? ReadPageFile()
	{
		List<Dictionary<string, object?>> rows = Wmi.Query(@"root\cimv2", "SELECT AllocatedBaseSize, CurrentUsage FROM Win32_PageFileUsage", "AllocatedBaseSize", "CurrentUsage");
		// AllocatedBaseSize and CurrentUsage are in MB. Multiple paging files are added together.
		return rows.Count == 0 ? null : new(rows.Sum(r => Lng(r["CurrentUsage"])), rows.Sum(r => Lng(r["AllocatedBaseSize"])));
	}

	/// <summary>Summed per program name, not per process, so a browser's many processes count as one. Private bytes,
	/// because the working set counts pages shared with other processes. Each process handle is disposed.</summary>
	public static IReadOnlyList<MemoryUser> ReadUsers()
	{
		Dictionary<string, long> totals = new(StringComparer.OrdinalIgnoreCase);
		foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
			using (process)
				try
				{
					// Id 0 is the System Idle Process, which has no memory of its own to report.
					if (process.Id == 0) continue;
					// Process names that differ only in case are added into one total.
					totals[process.ProcessName] = totals.GetValueOrDefault(process.ProcessName) + process.PrivateMemorySize64;
				}
				catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
				{
					// Win32Exception is access denied on protected processes;
					// InvalidOperationException means the process exited in the meantime; NotSupportedException
					// is a process whose details cannot be read. All are skipped.
				}

		return totals.OrderByDescending(kv => kv.Value).Take(10).Select(kv => new MemoryUser(kv.Key, kv.Value)).ToList();
	}

	/// <summary>
	/// A missing WMI value counts as 0. The invariant culture keeps the conversion independent of
	/// the PC's locale.
	/// </summary>
	internal static long Lng(object? v) => v is null ? 0 : Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>
	/// The field order and types must match the Win32 PERFORMANCE_INFORMATION layout, because the
	/// call fills the struct by position. nuint follows SIZE_T on both 32- and 64-bit builds.
	/// </summary>
	struct PerformanceInformation
	{
		public int Size;
		public nuint CommitTotal;
		public nuint CommitLimit;
		public nuint CommitPeak;
		public nuint PhysicalTotal;
		public nuint PhysicalAvailable;
		public nuint SystemCache;
		public nuint KernelTotal;
		public nuint KernelPaged;
		public nuint KernelNonpaged;
		public nuint PageSize;
		public int HandleCount;
		public int ProcessCount;
		public int ThreadCount;
	}
}
