/*
 * Describes the "logfile" watch for the settings form and checks its settings before a
 * LogFileRuntime is built. Validate requires a fully qualified path, a known match mode and a
 * pattern of at most 500 characters. In regex mode it also compiles the pattern once, so a bad
 * expression is reported when the watch is set up.
 */
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

public sealed class LogFileWatchType : IWatchType
{
    public const string Contains = "Contains the text";
    public const string Regex = "Matches the regular expression";
    /// <summary>
    /// Validate accepts MatchMode only when it is one of these strings, and the Regex label decides
    /// whether the pattern is compiled.
    /// </summary>
    public static readonly string[] Modes = [Contains, Regex];

    public string Type => "logfile";

    public WatchTypeInfo GetInfo() => new(Type, "Text log file", "Email when new lines matching some text are added to a log file.",
        15, 5, [
            new WatchField("Path", "Log file", "Path", "", null, "Full path, e.g. C:\\Logs\\app.log. UTF-8 or ANSI text.", true, null, null),
            new WatchField("MatchMode", "A line", "Choice", Contains, [.. Modes], null, false, null, null),
            new WatchField("Match", "Text or expression", "Text", "", null, "For example  ERROR  or  (?i)failed|timeout.", true, null, null),
            new WatchField("IgnoreCase", "Ignore upper/lower case", "Bool", "true", null, null, false, null, null),
            new WatchField("IncludeDetails", "Include the matching lines in the email", "Bool", "false", null,
                "Log lines can contain customer or patient data, and leave this PC through the SOLMEVIO email relay.", false, null, null),
        ],
        "Only lines added after the watch starts are checked. A log that rolls over (a new, smaller file) is followed from its start.");

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // IsPathFullyQualified refuses relative paths and drive-relative forms such as C:app.log.
        if (!System.IO.Path.IsPathFullyQualified(s.Str("Path"))) return "Log file must be a full path, like C:\\Logs\\app.log.";
        if (s.ChoiceIndex("MatchMode", Modes) < 0) return "Choose how to match.";
        var match = s.Str("Match");
        if (match.Length > 500) return "The text or expression is too long (up to 500 characters).";
        if (s.Str("MatchMode") == Regex)
        {
            // The compiled instance is thrown away. Construction alone throws ArgumentException
            // for a malformed pattern, and its message is shown to the user.
            try { _ = new System.Text.RegularExpressions.Regex(match, RegexOptions.None, TimeSpan.FromSeconds(1)); }
            catch (ArgumentException ex) { return "That isn't a valid regular expression: " + ex.Message; }
        }
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new LogFileRuntime(config);
}
