/*
 * Describes a watch that reports program crashes, hangs and frozen windows. GetInfo supplies the
 * settings form, its defaults and the notice shown to the user. Validate checks a config, and
 * CreateRuntime hands the config to AppCrashRuntime, which does the actual watching. The records
 * at the end carry what that runtime reads: log entries, window readings, and a sweep whose
 * Partial flag marks an incomplete look.
 */
namespace NotifyMeWhen.Watches;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using NotifyMeWhen.Monitoring;

/// <summary>
/// Reports programs that crash or hang, read from the Application log, and windows that stay frozen ('Not responding') for a number of checks in a row.
/// </summary>
public sealed partial class AppCrashWatchType : IWatchType
{
    /// <summary>
    /// Accepts 1 to 100 letters, digits, spaces, dots, underscores or hyphens. \z anchors at the
    /// true end, so a trailing newline fails where $ would let it pass. The 250 ms timeout bounds
    /// matching, and Validate turns a timeout into an error message.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9 ._\-]{1,100}\z", RegexOptions.None, 250)]
    private static partial Regex FilterPattern();

    public string Type => "appcrash";

    public WatchTypeInfo GetInfo()
    {
        // The defaults here ("true" for both checks) match the fallback of true that Validate
        // passes to Bool, so a config missing a key is judged the way the form shows it.
        var fields = new List<WatchField>
        {
            new WatchField("Program", "Only this program (optional)", "Text", "", null,
                "Part of the program name, e.g. outlook or sqlservr. Empty means every program. " +
                "Letters, digits, space and . _ - only.", false, null, null),
            new WatchField("CheckCrashes", "Crashes and hangs from the Application log", "Bool", "true"),
            new WatchField("AlsoWindowsErrorReports", "Also count Windows Error Reporting entries", "Bool", "false",
                null, "Adds crashes the other entries miss, but the same crash can then be counted twice.",
                false, null, null),
            new WatchField("CheckNotResponding", "A window that is frozen right now ('Not responding')", "Bool", "true"),
            new WatchField("NotRespondingChecks", "...frozen for (checks in a row)", "Number", "2", null,
                "A program that is busy for a moment is not reported.", false, 1, 100),
            new WatchField("IncludeNames", "Include the program names in the email", "Bool", "true",
                null,
                "Program names can reveal what software is installed and leave this PC through the SOLMEVIO email relay.",
                false, null, null),
            new WatchField("IncludeDetails", "Include faulting module, error code and file path", "Bool", "false",
                null,
                "Paths can contain user names and leave this PC through the SOLMEVIO email relay.",
                false, null, null),
        };

        // Sets a 60-second default check with a 15-minute cooldown. The smallest allowed interval
        // comes from the shared WatchTypeInfo constant rather than a value set here.
        return new WatchTypeInfo(
            Type: Type,
            DisplayName: "Program crashed or stopped responding",
            Description: "Email when a program crashes or hangs (from the Windows Application log), or when a program's window is frozen ('Not responding') right now.",
            DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
            DefaultCooldownMinutes: 15,
            Fields: fields,
            Notice: "Crashes and hangs are read from the Application log; the first look is the baseline and is not reported. " +
                  "The 'frozen window' check can only see programs whose windows Windows shows to this service, which runs as SYSTEM: programs on a signed-in user's desktop may be invisible to it, and the state text says how many it could see rather than claiming everything is fine.");
    }

    public string? Validate(WatchConfig config)
    {
        var f = new WatchSettings(config);

        // Both reads fall back to true, so a config lacking both keys passes. Only when both
        // checks are explicitly false is the config rejected.
        if (!f.Bool("CheckCrashes", true) && !f.Bool("CheckNotResponding", true))
            return "Turn on at least one of the two checks.";

        var name = f.Str("Program");
        // An empty filter means every program, so there is nothing to match against the pattern.
        if (name.Length == 0) return null;

        try
        {
            // For example, "sqlservr" and "outlook.exe" pass, while "a/b" fails on the slash and a
            // 101-character name fails on length.
            return FilterPattern().IsMatch(name)
                ? null
                : "The program name can only contain letters, digits, space and . _ -";
        }
        catch (RegexMatchTimeoutException) { return "The program name isn't valid."; }
    }

    /// <summary>
    /// The config is passed through as given; this method does not call Validate itself.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config)
        => new AppCrashRuntime(config);
}

/// <summary>One event from the Application log: a crash, a hang, or a Windows Error Reporting entry.</summary>
public sealed record CrashEvent(
    long RecordId,
    DateTime TimeUtc,
    int EventId,
    string Program,
    string Kind,
    string Module,
    string Code,
    string Path);

/// <summary>One top-level window as Windows sees it right now.</summary>
public sealed record WindowReading(int Id, string Name, DateTimeOffset? Started, bool Responding);

/// <summary>What one look at the windows showed, and whether that look was complete.</summary>
public sealed record WindowSweep(IReadOnlyList<WindowReading> Windows, bool Partial = false);
