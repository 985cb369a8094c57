/*
 * Defines a watch that runs a program the operator picks on each check and turns its exit code or
 * printed text into an alert. CommandWatchType describes the form and checks a saved
 * configuration, and CreateRuntime builds a CommandRuntime that reads the same setting keys once
 * in its constructor. Each CheckAsync runs the program through BoundedProcess. A program that
 * can't start, runs past its time limit or prints too much becomes an error result. Otherwise the
 * chosen rule decides pass or fail, that result goes into an AlertLatch, and an email message is
 * attached only when the latch raises or clears.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Runs a program or script of the operator's own and emails when it fails: a non-zero exit code,
/// or output with (or without) a chosen text. The program runs through <see cref="BoundedProcess"/>.
/// </summary>
public sealed class CommandWatchType : IWatchType
{
    public const string ExitCode = "Exits with a code other than 0";
    public const string Contains = "Prints the text";
    public const string Lacks = "Does not print the text";
    /// <summary>
    /// The order matters: Validate treats index 0 as the exit-code rule and any higher index as a
    /// rule that needs Match text.
    /// </summary>
    public static readonly string[] Rules = [ExitCode, Contains, Lacks];

    public string Type => "command";

    public WatchTypeInfo GetInfo() => new(Type, "Command or script result",
        "Email when a program or script you choose fails: it exits with an error code, or prints (or stops printing) some text.",
        300, WatchTypeInfo.MinimumIntervalSeconds,
        [
            new("Program", "Program", "Path", "", Required: true,
                Hint: @"Full path, e.g. C:\Scripts\check-backup.cmd or C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe"),
            new("Arguments", "Arguments", "Text", "", Hint: "For example  -NoProfile -File C:\\Scripts\\check.ps1"),
            new("Rule", "Email me when it", "Choice", ExitCode, [.. Rules]),
            new("Match", "Text", "Text", "", Hint: "Only for 'prints the text' rules; upper/lower case is ignored."),
            new("TimeoutSeconds", "Stop it after (seconds)", "Number", "60", Min: 1, Max: 600),
            new("IncludeOutput", "Include the output in the email", "Bool", "false",
                Hint: "Output can contain names or data, and leaves this PC through the SOLMEVIO email relay."),
        ],
        "The program runs with the service's account, with no window, and is stopped at the time limit. Only the first 64 KB of its output is read.");

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        if (!Path.IsPathFullyQualified(s.Str("Program"))) return @"Program must be a full path, like C:\Scripts\check.cmd.";
        var rule = s.ChoiceIndex("Rule", Rules);
        if (rule < 0) return "Choose when to be emailed.";
        // Contains and Lacks search for Match, so an empty Match is refused for them; the
        // exit-code rule ignores Match.
        return rule > 0 && s.Str("Match").Length == 0 ? "Enter the text to look for." : null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new CommandRuntime(config);
}

/// <summary>Runs the command once per check; the alert is raised and cleared with the result.</summary>
public sealed class CommandRuntime : IWatchRuntime, ILongRunningWatchRuntime
{
    /// <summary>
    /// This limit is counted in characters, not bytes: 65,536, which the error text below shows as
    /// 64 KB.
    /// </summary>
    private const int MaxChars = 64 * 1024;
    private readonly string _program, _arguments, _rule, _match;
    private readonly TimeSpan _timeout;
    private readonly bool _output;
    private readonly AlertLatch _latch = new(1, 1);

    public CommandRuntime(WatchConfig config)
    {
        var s = new WatchSettings(config);
        _program = s.Str("Program");
        _arguments = s.Str("Arguments");
        _rule = s.Str("Rule", CommandWatchType.ExitCode);
        _match = s.Str("Match");
        // The value is clamped to the form's 1–600 range even when the saved value lies outside
        // it, so 0 becomes 1 and 900 becomes 600.
        _timeout = TimeSpan.FromSeconds(Math.Clamp(s.Int("TimeoutSeconds", 60), 1, 600));
        _output = s.Bool("IncludeOutput", false);
    }

    /// <summary>The program's own limit, with time to start it and stop it.</summary>
    public TimeSpan CheckTimeout => _timeout + TimeSpan.FromSeconds(15);

    public async Task<WatchCheckResult> CheckAsync(WatchContext context, DateTimeOffset now, CancellationToken ct)
    {
        BoundedProcessResult run;
        // Cancellation of ct itself isn't caught here, so it reaches the caller; only a program
        // that can't be started becomes an error result.
        try { run = await BoundedProcess.RunAsync(_program, _arguments, _timeout, MaxChars, ct).ConfigureAwait(false); }
        catch (System.ComponentModel.Win32Exception ex)
        { return WatchCheckResult.Error(Path.GetFileName(_program) + " couldn't be started: " + WatchText.Clip(ex.Message, 160)); }
        // When BoundedProcess kills the program it sets exactly one of TimedOut and TooLarge. Both
        // checks return before the latch is updated, so an alert that is already raised stays as
        // it is.
        if (run.TimedOut) return WatchCheckResult.Error($"{Path.GetFileName(_program)} didn't finish within {WatchText.Duration(_timeout)} and was stopped.");
        if (run.TooLarge) return WatchCheckResult.Error($"{Path.GetFileName(_program)} printed more than {MaxChars / 1024} KB, which is more than this watch reads.");

        // Both streams are searched; the newline stops a match from spanning the end of standard
        // output and the start of standard error.
        var printed = run.Output + "\n" + run.Errors;
        // Any Rule text other than the two text rules falls back to the exit-code test.
        var fails = _rule switch
        {
            CommandWatchType.Contains => printed.Contains(_match, StringComparison.OrdinalIgnoreCase),
            CommandWatchType.Lacks => !printed.Contains(_match, StringComparison.OrdinalIgnoreCase),
            _ => run.ExitCode != 0,
        };
        // Only standard output goes into the detail, trimmed and clipped to 160 characters, for
        // example "Exit code 2: backup missing".
        var detail = $"Exit code {run.ExitCode}" + (run.Output.Trim().Length > 0 ? ": " + WatchText.Clip(run.Output.Trim(), 160) : "");
        // With IncludeOutput set, both streams are split into lines, with carriage returns
        // stripped and blank lines dropped. Each line is clipped to 300 characters and then passed
        // to Capped with 20. Without IncludeOutput the email gets no lines.
        var lines = _output ? WatchText.Capped(printed.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).Select(l => WatchText.Clip(l, 300)).ToList(), 20).ToList() : [];
        switch (_latch.Update(fails))
        {
            case LatchChange.Raised:
                var what = _rule switch
                {
                    CommandWatchType.Contains => $"printed \"{WatchText.Clip(_match, 60)}\"",
                    CommandWatchType.Lacks => $"did not print \"{WatchText.Clip(_match, 60)}\"",
                    _ => $"failed (exit code {run.ExitCode})",
                };
                return WatchCheckResult.Alert(detail, [WatchText.Alert(context, Path.GetFileName(_program) + " " + what, lines)]);
            case LatchChange.Cleared:
                return WatchCheckResult.Ok(detail, [WatchText.Alert(context, $"{Path.GetFileName(_program)} succeeds again", lines)]);
        }
        // The latch state didn't change, so the current status is reported without a message.
        return _latch.Active ? WatchCheckResult.Alert(detail) : WatchCheckResult.Ok(detail);
    }
}
