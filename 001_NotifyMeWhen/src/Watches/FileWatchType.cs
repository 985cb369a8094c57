/*
 * Defines the file-or-folder watch: its form fields, its checks on a saved config, and a runtime
 * built by FileWatchRuntime. The mode is stored as one of three label strings. Validate requires a
 * fully qualified path, a pattern with no path characters, and a mode found in that list. The
 * runtime receives the config unchanged and does all the watching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches a folder or a single file: a backup that landed, a report that has not been written, a
/// drop directory that has gone quiet.
/// </summary>
public sealed class FileWatchType : IWatchType
{
    /// <summary>
    /// Each mode's text is both the label shown and the value saved, and it is matched against
    /// Modes during validation.
    /// </summary>
    public const string ModeNew = "A new file appears (after it finishes copying)";
    public const string ModeChanged = "A file is created or changed";
    public const string ModeStale = "Nothing new has arrived for a while";

    /// <summary>
    /// ModeNew comes first and is also passed as the field default, so a new watch starts in that
    /// mode.
    /// </summary>
    public static readonly string[] Modes = { ModeNew, ModeChanged, ModeStale };

    public string Type => "file";

    public WatchTypeInfo GetInfo()
    {
        // SettleSeconds may be 0, which the hint implies counts a file as finished without
        // waiting. StaleHours runs from 1 to 8760, which is 365 days of 24 hours.
        var fields = new List<WatchField>
        {
            new("Path", "Folder or file", "Path", "",
                Hint: "A folder (e.g. D:\\Backups) or one file. The service runs as SYSTEM, so a network "
                    + "share needs the computer account to have access."
                ),
            new("Pattern", "File names", "Text", "*",
                Hint: "Wildcards, e.g. *.bak  or  *.csv;*.txt  (case-insensitive)."),
            new("SubFolders", "Include sub-folders", "Bool", "false"),
            new("Mode", "Email me when", "Choice", ModeNew, Modes.ToList()),
            new("SettleSeconds", "Finished when unchanged for (sec)", "Number", "10",
                Hint: "A file counts as finished copying once its size and date stop changing for this long. "
                    + "Used by the first two choices.",
                Min: 0, Max: 3600),
            new("StaleHours", "No new file for (hours)", "Number", "24",
                Hint: "Used by 'Nothing new has arrived': alert once when the newest matching file is older "
                    + "than this.",
                Min: 1, Max: 8760),
            new("IncludeNames", "Include file names in the email", "Bool", "false",
                Hint: "File names leave this PC (through the SOLMEVIO email relay). Leave off if names can contain "
                    + "customer or patient data.")
        };

        // Polling defaults to every 15 seconds, with 5 as the floor.
        return new WatchTypeInfo(Type,
            DisplayName: "File or folder",
            Description: "Email when a file appears or changes in a folder, or when nothing new has arrived for "
                + "a while.",
            DefaultCheckSeconds: 15, MinCheckSeconds: 5, Fields: fields,
            Notice: "Files already present when the watch starts are not reported, and neither are files that "
                + "arrive while the NotifyMeWhen service is stopped.");
    }

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // The path must be rooted with a drive or a UNC prefix: "D:\Backups" and "\\server\share"
        // pass, while "Backups" and the drive-relative "D:Backups" fail. A missing path reads as
        // "" and also fails here.
        if (!Path.IsPathFullyQualified(s.Str("Path", "")))
        {
            return "Folder or file must be a full path, like D:\\Backups or \\\\server\\share\\folder.";
        }
        var pattern = s.Str("Pattern", "*");
        // Backslash, slash and colon are refused, so "sub\*.bak" or "C:*.bak" is rejected, while
        // semicolon-separated lists such as "*.csv;*.txt" pass.
        if (pattern.IndexOfAny(new[] { '\\', '/', ':' }) >= 0)
        {
            return "File names can only be a wildcard pattern like *.bak, not a path.";
        }
        // A negative index means the saved mode matches none of the three labels.
        return s.ChoiceIndex("Mode", Modes) >= 0 ? null : "Choose when to be emailed.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new FileWatchRuntime(config);
}
