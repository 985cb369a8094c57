/*
 * Offers a fixed list of named Windows event-log presets as a single-choice watch, then turns the
 * chosen preset into an ordinary eventlog watch. GetInfo exposes the preset names as choices
 * alongside count, time-window and details fields, and Validate accepts only a stored name that
 * exactly matches one of them. ToEventLogConfig copies the matched preset's log, source, id list
 * and message filter into a fresh settings map together with the user's own numbers, and
 * CreateRuntime hands that converted config to EventLogRuntime with the preset's alert phrase.
 * Both conversion paths fall back to the first preset when the name is unknown, so only Validate
 * reports a bad choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// A watch a non-technical user can set up as one sentence. The custom Windows-log watch asks for
/// a log, a source, event ids and a match string: event ids such as 7031, 7034, 1116 and 4625 mean
/// nothing to the population this product is sold to. Each option here carries its own log, source,
/// ids and description, and runs as an ordinary eventlog watch underneath.
/// </summary>
public sealed class EventPresetWatchType : IWatchType
{
    /// <summary>
    /// Order matters here: entry 0 is the default choice in GetInfo and the fallback in
    /// ToEventLogConfig and CreateRuntime whenever the stored name matches nothing. Ids are
    /// comma-separated lists copied unchanged into the eventlog settings, and an empty source
    /// string is copied unchanged as well. Only the USB entry sets a message filter.
    /// </summary>
    public static readonly IReadOnlyList<EventPreset> Presets = new EventPreset[]
    {
        new(
            "A service crashed or stopped unexpectedly",
            "a service stopped unexpectedly",
            "System", "Service Control Manager", "7031,7034",
            RunNote: "Set 'at least' to 3 and 'within' to 60 to hear about a service that keeps crashing rather than a one-off."),
        new(
            "A new Windows service was installed",
            "a new Windows service was installed",
            "System", "Service Control Manager", "7045",
            RunNote: "A service appearing that you did not install is a common sign of malware."),
        new(
            "Windows crashed or lost power",
            "Windows crashed or lost power",
            "System", "", "41,6008",
            RunNote: "Reported once the PC is back up (Kernel-Power 41 and 'previous shutdown was unexpected' 6008)."),
        new(
            "Disk or file-system errors",
            "disk errors were logged",
            "System", "disk", "7,11,51,153",
            RunNote: "Bad blocks, controller errors and retried writes: early warning of a failing drive."),
        new(
            "A local user account was created",
            "a local user account was created",
            "Security", "", "4720",
            RunNote: "Needs 'Audit User Account Management' turned on in the Windows audit policy."),
        new(
            "Someone was added to a security group (such as Administrators)",
            "someone was added to a security group",
            "Security", "", "4728,4732,4756",
            RunNote: "Needs 'Audit Security Group Management' turned on in the Windows audit policy."),
        new(
            "A user account was locked out",
            "a user account was locked out",
            "Security", "", "4740",
            RunNote: "Needs 'Audit User Account Management' turned on. On a domain, the domain controllers log this."),
        new(
            "Failed sign-in attempts",
            "failed sign-in attempts",
            "Security", "", "4625",
            RunNote: "Needs 'Audit Logon' (failure) turned on. Set 'at least' to 5 and 'within' to 10 to spot password guessing."),
        new(
            "The Security event log was cleared",
            "the Security event log was cleared",
            "Security", "", "1102",
            RunNote: "Clearing the audit log is a classic way to hide activity."),
        new(
            "A scheduled task was created or changed",
            "a scheduled task was created or changed",
            "Security", "", "4698,4702",
            RunNote: "Needs 'Audit Other Object Access Events' turned on."),
        new(
            "A Remote Desktop sign-in",
            "a Remote Desktop sign-in",
            "Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational", "", "1149",
            RunNote: "A user authenticated to this PC over Remote Desktop (console sign-ins are not counted)."),
        new(
            "A USB storage device was plugged in",
            "a USB storage device was plugged in",
            "Microsoft-Windows-Kernel-PnP/Configuration", "", "400",
            MessageContains: "USBSTOR",
            RunNote: "Looks for USB storage devices (USBSTOR) in the Plug and Play log. Try it once with a USB drive before relying on it."),
        new(
            "An IIS application pool crashed or was disabled",
            "an IIS application pool failed",
            "System", "Microsoft-Windows-WAS", "5002,5009,5011,5057,5059",
            RunNote: "Rapid-fail protection stopping a site, or a worker process crashing."),
        new(
            "A Windows backup failed",
            "a Windows backup failed",
            "Microsoft-Windows-Backup", "", "5,7,9,17,19,20,25,49,50,52",
            RunNote: "Windows Server Backup / Windows Backup failures. Other backup products write their own events: use the Windows Event Log type for those."),
        new(
            "The Volume Shadow Copy Service reported an error",
            "the Volume Shadow Copy Service reported an error",
            "Application", "VSS", "8193,12289,12291,12293",
            RunNote: "VSS errors usually mean backups and System Restore are failing."),
        new(
            "Microsoft Defender detected a threat",
            "Microsoft Defender detected a threat",
            "Microsoft-Windows-Windows Defender/Operational", "", "1116,1119",
            RunNote: "A threat was found (1116), or Defender could not remove it (1119).")
    };

    /// <summary>
    /// Stored configs carry this type; ToEventLogConfig swaps it for "eventlog" before any log is
    /// read.
    /// </summary>
    public string Type => "eventpreset";

    public WatchTypeInfo GetInfo()
    {
        // The choice list is built from the same Presets array that Find searches, so every
        // offered name validates. Count is bounded 1 to 10000 and the window 1 to 1440 minutes,
        // one day.
        var fields = new List<WatchField>
        {
            new("Preset", "Email me when", "Choice",
                Default: Presets[0].Name,
                Choices: Presets.Select(p => p.Name).ToList()
                ),
            new("Count", "Alert when at least this many", "Number", "1",
                Hint: "1 emails for every batch of new events. A higher number alerts once when that many arrive within the time below.",
                Min: 1, Max: 10000),
            new("WithinMinutes", "...within (minutes)", "Number", "10", Min: 1, Max: 1440),
            new("IncludeDetails", "Include the event text in the email", "Bool", "false",
                Hint: "Event text names accounts, computers and addresses, and leaves this PC through the SOLMEVIO email relay.")
        };

        // Default polling is every 30 seconds and the floor is 10.
        return new WatchTypeInfo(Type,
            DisplayName: "Windows event (ready-made)",
            Description: "Email when something notable happens on this PC: a service crashes, an account is "
                + "created or locked out, someone signs in over Remote Desktop, a USB drive is plugged in, Defender "
                + "finds a threat.",
            DefaultCheckSeconds: 30, MinCheckSeconds: 10, Fields: fields,
            Notice: "Security-log presets only report events Windows is set to audit (Local Security Policy > "
                + "Advanced Audit Policy). The service runs as SYSTEM, which can read the Security log.");
    }

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // A missing Preset setting reads as "" and matches no preset, so it fails here as well.
        return Find(s.Str("Preset", "")) != null ? null : "Choose what to be emailed about.";
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, so any change to a Name's text makes configs saved
    /// with the old text fail Validate and fall back to the first preset at runtime.
    /// </summary>
    public static EventPreset? Find(string name) =>
        Presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Turns this preset watch into the eventlog watch that actually reads the log.
    /// </summary>
    public static WatchConfig ToEventLogConfig(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // An unmatched name silently becomes the first preset here rather than throwing, because
        // Validate is the only place that reports it.
        var preset = Find(s.Str("Preset", "")) ?? Presets[0];
        // The with expression keeps every other member of the config record and replaces only Type
        // and Settings. The new dictionary drops the Preset key and any other preset-only
        // settings, and Level is always fixed to "Any level".
        return config with
        {
            Type = "eventlog",
            Settings = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Log"] = preset.Log,
                ["Level"] = "Any level",
                ["Source"] = preset.Source,
                ["EventIds"] = preset.Ids,
                ["MessageContains"] = preset.MessageContains,
                ["Count"] = s.Int("Count", 1).ToString(CultureInfo.InvariantCulture),
                ["WithinMinutes"] = s.Int("WithinMinutes", 10).ToString(CultureInfo.InvariantCulture),
                ["IncludeDetails"] = s.Bool("IncludeDetails", false).ToString()
            }
        };
    }

    public IWatchRuntime CreateRuntime(WatchConfig config)
    {
        // The preset is looked up again with the same fallback as ToEventLogConfig, so the alert
        // phrase always belongs to the preset whose log and ids were copied.
        var preset = Find(new WatchSettings(config).Str("Preset", "")) ?? Presets[0];
        return new EventLogRuntime(ToEventLogConfig(config), preset.Alert);
    }
}
