using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Checks a <see cref="StartStopWatchConfig"/> before the GUI saves/replaces it - the same
/// "never trust caller input blindly" gate <see cref="PingMonitorValidator"/> applies.
/// </summary>
public static partial class StartStopWatchValidator {
    /// <summary>A process image name ("notepad", "my app", "svchost", "w3wp - core"). Rejects
    /// anything that isn't plain printable text - no control characters, no paths, no shell
    /// metacharacters - and bounds it to a sane length. Matching is capped at 250 ms.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9._\-$ ()\[\]]{1,255}\z", RegexOptions.None, 250)]
    private static partial Regex ProcessNamePattern();

    /// <summary>Trims the input, canonicalises the kind, and strips a trailing ".exe" from a
    /// process name so what's stored/displayed matches what's actually running either way.</summary>
    public static StartStopWatchConfig Normalize(StartStopWatchConfig c) {
        string target = (c.Target ?? string.Empty).Trim();
        // An unrecognised kind is left unchanged so Validate rejects it instead of silently
        // defaulting. Validate compares case-sensitively, so Normalize must run first.
        string kind = string.Equals(c.Kind, "Process", StringComparison.OrdinalIgnoreCase) ? "Process"
                    : string.Equals(c.Kind, "Service", StringComparison.OrdinalIgnoreCase) ? "Service" : c.Kind;
        // Strips only one suffix and any spaces before it: "notepad.exe" becomes "notepad", "my
        // app .exe" becomes "my app", and "a.exe.exe" becomes "a.exe".
        if (kind == "Process" && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            target = target[..^4].TrimEnd();

        // Null or blank recipients are dropped, so a list of only blanks becomes empty and then
        // fails the "at least one recipient" check.
        return c with {
            Name = (c.Name ?? string.Empty).Trim(),
            Kind = kind,
            Target = target,
            Recipients = (c.Recipients ?? []).Select(r => r?.Trim() ?? string.Empty).Where(r => r.Length > 0).ToList()
        };
    }

    /// <summary>Returns null when the config is acceptable, otherwise a short, user-visible reason.</summary>
    public static string? Validate(StartStopWatchConfig c) {
        if (string.IsNullOrWhiteSpace(c.Name) || c.Name.Length > 100 || c.Name.Any(char.IsControl))
            return "Name is required (up to 100 characters, no control characters).";

        // This needs the exact canonical casing that Normalize produces.
        if (c.Kind is not ("Service" or "Process"))
            return "Type must be a Windows service or an application.";

        if (string.IsNullOrWhiteSpace(c.Target))
            return c.Kind == "Service" ? "Enter the service name." : "Enter the application (process) name.";

        // A service name can contain spaces (e.g. "SQL Server (MSSQLSERVER)") and any other
        // name the service registered, so don't try to charclass-match it - but do reject
        // anything that could only ever be a typo/attack: path separators, control chars.
        if (c.Kind == "Service"
            && (c.Target.Length > 256 || c.Target.Any(ch => char.IsControl(ch) || ch is '/' or '\\')))
            return "Service name can't contain slashes or control characters (up to 256 characters).";

        // A process "name" is really just an image name (what Task Manager/Get-Process shows),
        // never a path - reject the kind of input that could never match and isn't worth checking.
        if (c.Kind == "Process") {
            bool matches;
            try {
                // A match that runs past the 250 ms limit is treated as a non-match rather than
                // surfacing an exception.
                matches = ProcessNamePattern().IsMatch(c.Target);
            } catch (RegexMatchTimeoutException) {
                matches = false;
            }
            // The character class allows spaces, so a trailing space would pass the pattern; it is
            // rejected here because such a name could not match a running process.
            if (!matches || c.Target.EndsWith(' '))
                return "Application name should be just the program name, like notepad (no folder path).";
        }

        if (!c.NotifyOnStart && !c.NotifyOnStop)
            return "Choose at least one of: email when it starts, email when it stops.";

        if (c.CheckSeconds is < 1 or > 3600)
            return "Check interval must be between 1 and 3600 seconds.";

        // 0 is allowed and means notify on the first check that sees the change; unlike
        // CheckSeconds, this has a lower limit of 0.
        if (c.ConfirmSeconds is < 0 or > 600)
            return "The 'must last' time must be between 0 and 600 seconds.";

        // Recipients follow the same cap and per-address rule as ping monitors.
        return PingMonitorValidator.ValidateRecipients(c.Recipients);
    }
}
