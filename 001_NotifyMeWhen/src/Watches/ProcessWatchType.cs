/*
 * Defines the watch type that checks a named program in one of three modes: not running, running
 * when it should not be, or running too long. GetInfo describes the form fields and their limits,
 * and Validate checks the chosen mode and the cleaned program name. Clean and IsValidName are
 * shared helpers for that name. CreateRuntime hands the config to ProcessRuntime, which does the
 * checking.
 */
using System.Text.RegularExpressions;

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Email when a program is not running, or running when it should not be, or has been running far
/// too long. One watch type with a mode, because it is one question asked three ways.
/// </summary>
public sealed partial class ProcessWatchType : IWatchType
{
    /// <summary>
    /// Validate looks the configured Mode up in Modes, so these exact strings are what a saved
    /// choice is matched against.
    /// </summary>
    public const string ModeNotRunning = "is not running";
    public const string ModeRunning = "is running (and should not be)";
    public const string ModeTooLong = "has been running longer than the minutes below";

    public static readonly string[] Modes = [ModeNotRunning, ModeRunning, ModeTooLong];

    /// <summary>1-100 letters, digits, spaces and . _ -.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9 ._\-]{1,100}\z", RegexOptions.None, 250)]
    private static partial Regex NamePattern();

    /// <summary>
    /// Drops a trailing .exe, as someone types the name shown in Task Manager's Details tab.
    /// </summary>
    internal static string Clean(string typed) =>
        typed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? typed[..^4].TrimEnd()
            : typed;

    internal static bool IsValidName(string name)
    {
        try
        {
            return NamePattern().IsMatch(name);
        }
        catch (RegexMatchTimeoutException)
        {
            // A timed-out match counts as an invalid name rather than throwing.
            return false;
        }
    }

    public string Type => "process";

    public WatchTypeInfo GetInfo() => new(
        Type: Type,
        DisplayName: "Program running / not running / running too long",
        Description: "Email when a program is not running (a service helper that died), is running when it should not be, or has been running far too long (a backup that hangs).",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        DefaultTimeoutSeconds: 10,
        Fields:
        [
            new WatchField(
                Key: "ProcessName",
                Label: "Program name",
                Kind: "Text",
                Default: "",
                Choices: null,
                Hint: "The name in Task Manager's Details tab, with or without .exe, e.g. sqlservr or notepad. Letters, digits, space and . _ - only.",
                Required: true),
            new WatchField(
                Key: "Mode",
                Label: "Email me when it",
                Kind: "Choice",
                Default: ModeNotRunning,
                Choices: [.. Modes]),
            new WatchField(
                Key: "MinInstances",
                Label: "...fewer copies than this are running",
                Kind: "Number",
                Default: "1",
                Min: 1,
                Max: 1000,
                Hint: "Only for 'is not running'. 1 means none at all; 3 means 'I expect three copies and fewer are running'."),
            new WatchField(
                Key: "Minutes",
                Label: "...has been running longer than (minutes)",
                Kind: "Number",
                Default: "60",
                Min: 1,
                Max: 43200,
                Hint: "Only for 'has been running longer'. The oldest copy counts."),
            new WatchField(
                Key: "ConsecutiveChecks",
                Label: "Must be true for (checks in a row)",
                Kind: "Number",
                Default: "2",
                Min: 1,
                Max: 100,
                Hint: "2 means a program that restarts between two checks is not reported."),
        ],
        Notice: "Only the program's name is read. For 'running longer', Windows may refuse to say when a protected program started; if no copy's start time can be read you get a 'couldn't read' state, never a false alert.");

    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        // The mode is checked first, so a config missing both values reports the mode problem.
        if (settings.ChoiceIndex("Mode", Modes) < 0)
        {
            return $"Choose when to be emailed.";
        }

        // A missing name defaults to "", which fails the one-character minimum, so the required
        // field is enforced here.
        if (!IsValidName(Clean(settings.Str("ProcessName", ""))))
        {
            return $"Enter just the program name, like sqlservr (letters, digits, space and . _ - only).";
        }

        return null;
    }

    /// <summary>
    /// No validation happens here; the runtime receives the config as given, with null as its
    /// second argument.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => new ProcessRuntime(config, null);
}
