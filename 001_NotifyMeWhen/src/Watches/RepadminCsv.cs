using System.Globalization;
using System.Text;

namespace NotifyMeWhen.Watches;

/// <summary>What was read from the comma-separated output of repadmin.exe /showrepl * /csv: the
/// links, the error rows, the rows that were not understood, and whether the header was seen.</summary>
public sealed record RepadminParse(
	List<AdReplLink> Links, int ErrorRows, int Unparsed, bool SawHeader);

public static class RepadminCsv
{
	/// <summary>The largest export this watch reads. The rest of the rows are counted as
	/// unparsed.</summary>
	public const int MaxRows = 5000;

	public static RepadminParse Parse(string output, TimeZoneInfo zone)
	{
		var links = new List<AdReplLink>();
		int errorRows = 0, unparsed = 0;
		bool sawHeader = false;
		foreach (var raw in output.Split('\n'))
		{
			// Lines are split on '\n' and stripped of a trailing '\r', so both CRLF and LF output
			// read the same.
			var line = raw.TrimEnd('\r');
			if (line.StartsWith("showrepl_COLUMNS", StringComparison.OrdinalIgnoreCase)) { sawHeader = true; continue; }
			if (line.StartsWith("showrepl_ERROR", StringComparison.OrdinalIgnoreCase)) { errorRows++; continue; }
			if (!line.StartsWith("showrepl_INFO", StringComparison.OrdinalIgnoreCase)) continue;
			// Once links and unparsed rows reach MaxRows, every further row is counted as unparsed
			// without being split.
			if (links.Count + unparsed >= MaxRows) { unparsed++; continue; }
			var f = SplitCsv(line);
			// Field 7 is the consecutive failure count and must be a non-negative number; at least
			// 11 fields are needed because field 10, the last result, is read.
			if (f.Count < 11 || !long.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var failures) || failures < 0)
			{
				// Read but not understood (too few columns, or a failure count that isn't a
				// non-negative number): counted.
				unparsed++;
				continue;
			}
			// An unreadable last result leaves 0, which reads as success.
			long.TryParse(f[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out var result);
			links.Add(new(WatchText.Clip(f[2], 100), WatchText.Clip(f[5], 100), WatchText.Clip(f[3], 200), failures, ParseTime(f[9], zone), result, false));
		}
		return new(links, errorRows, unparsed, sawHeader);
	}

	/// <summary>"yyyy-MM-dd HH:mm:ss" read as a wall clock in the given zone; anything else, or a
	/// date before 1990, gives null.</summary>
	public static DateTimeOffset? ParseTime(string text, TimeZoneInfo zone)
	{
		if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var wall)
			|| wall.Year < 1990) return null;
		// The parsed time is wall clock with no zone; the offset comes from the given zone at that
		// moment, so daylight-saving changes are followed.
		wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
		return new DateTimeOffset(wall, zone.GetUtcOffset(wall));
	}

	/// <summary>Quoted fields, with "" inside quotes; commas inside quotes stay in the field.
	/// The returned list always has at least one element.</summary>
	public static List<string> SplitCsv(string line)
	{
		var fields = new List<string>();
		var b = new StringBuilder();
		bool quoted = false;
		for (int i = 0; i < line.Length; i++)
		{
			char c = line[i];
			if (quoted)
			{
				// A doubled quote inside quotes gives one literal quote; a single one ends the
				// quoted part.
				if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { b.Append('"'); i++; continue; }
				if (c == '"') { quoted = false; continue; }
				b.Append(c);
				continue;
			}
			if (c == '"') { quoted = true; continue; }
			if (c == ',') { fields.Add(b.ToString()); b.Clear(); continue; }
			b.Append(c);
		}
		fields.Add(b.ToString());
		return fields;
	}
}
