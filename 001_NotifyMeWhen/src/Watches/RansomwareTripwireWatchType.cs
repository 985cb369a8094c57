using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The ransomware tell, before the payment demand. Encryption rewrites files in place, which
/// is not what anyone else does to a folder: a department share, downloads, the synced
/// documents. A watcher per directory would produce floods and then be ignored; this counts
/// change rate per folder across the tree, and treats a canary file and a ransomware
/// extension as immediate, whatever the rate is.
/// </summary>
public sealed class RansomwareTripwireWatchType : IWatchType
{
    public const int MaxFolders = 10;
    public const int MaxCanaries = 10;
    public const int MaxExtraExtensions = 50;

    public string Type => "ransomware";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            new("Paths", "Folders to watch (one per line)", "MultiLine", "",
                Hint: $"Full paths, up to {MaxFolders}, e.g. D:\\Shares\\Finance. Sub-folders are included; shortcuts to other folders (junctions and symbolic links) are not followed.",
                Required: true),
            new("MaxFiles", "Alert when more than this many files changed", "Number", "200", Min: 5, Max: 1000000,
                Hint: "Files created or changed inside the time below, counted per folder."),
            new("WithinMinutes", "...within (minutes)", "Number", "5", Min: 1, Max: 1440),
            new("CanaryFiles", "Canary files (optional, one per line)", "MultiLine", "",
                Hint: $"A few harmless files that nobody has a reason to edit, kept inside the watched folders, e.g. D:\\Shares\\Finance\\~do-not-touch.txt. Up to {MaxCanaries}. Ransomware that touches everything touches these too."),
            new("ExtraExtensions", "More ransomware file extensions (optional)", "Text", "",
                Hint: "Added to the built-in list (.locked .crypt .encrypted .lockbit .akira ...). Separate with spaces or commas, e.g. .xyz1 .mylock"),
            new("IncludeNames", "Include example file names in the email", "Bool", "false",
                Hint: "File names can contain customer or patient data, and leave this PC through the SOLMEVIO email relay. Off: the email names the folder and the counts only."),
        };
        return new WatchTypeInfo(Type, "Mass file changes (ransomware tripwire)",
            "Email when a great many files in chosen folders change within a few minutes, when a canary file is changed or deleted, or when files with a typical ransomware extension appear.",
            120, 30, fields,
            Notice: "A scan looks at every file under the folders (at most 300,000 files and about a minute for all of them together, so a very big share is only partly covered; the detail says so). A spike is a rise of at least half the limit since the previous scan, so a slow trickle of changes, or a folder that is always busy, is not an alert. Files already there and already changed when the watch starts are the baseline and are not reported.");
    }

    private static readonly Regex ExtensionPattern = new("^\\.?[A-Za-z0-9_\\-]{1,20}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>Null when it is not a list of extensions: letters and digits, dot, dash, underscore.</summary>
    public static List<string>? ParseExtensions(string text)
    {
        var result = new List<string>();
        // Spaces, commas, semicolons and tabs all separate tokens, and empty tokens are ignored,
        // so ", ,.x" gives one extension.
        foreach (var raw in text.Split([' ', ',', ';', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            bool ok;
            try { ok = ExtensionPattern.IsMatch(raw); }
            catch (RegexMatchTimeoutException) { ok = false; }
            // One bad token rejects the whole list rather than quietly dropping it.
            if (!ok)
            {
                return null;
            }

            // Extensions are stored with one leading dot and lower-cased, so "LOCKED", ".locked"
            // and "locked" count as one entry.
            var extension = "." + raw.TrimStart('.').ToLowerInvariant();
            if (!result.Contains(extension))
            {
                result.Add(extension);
            }
        }

        return result;
    }

    // Paths only: a relative or drive-less path would resolve against whatever directory
    // the helper service happens to have (System32), and watching that is not what anyone typed.
    private static string? CheckPaths(List<string> paths, int max, string what, bool required)
    {
        if (paths.Count == 0)
        {
            return required ? "Enter at least one " + what + "." : null;
        }

        if (paths.Count > max)
        {
            return $"Up to {max} {what}s.";
        }

        // Wildcards and characters not allowed in Windows file names are refused, so each entry
        // names one folder or file.
        return paths.Any(p => !Path.IsPathFullyQualified(p) || p.IndexOfAny(['*', '?', '<', '>', '|', '"']) >= 0)
            ? "Every " + what + " must be a full path, like D:\\Shares\\Finance, without wildcards."
            : null;
    }

    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        var error = CheckPaths(FileHashWatchType.ParsePaths(settings.Str("Paths")), MaxFolders, "folder", true);
        if (error != null)
        {
            return error;
        }

        // Canary files are optional, and are checked against the same full-path rule as the
        // folders.
        if (CheckPaths(FileHashWatchType.ParsePaths(settings.Str("CanaryFiles")), MaxCanaries, "canary file", false) is { } canaryError)
        {
            return canaryError;
        }

        var extensions = ParseExtensions(settings.Str("ExtraExtensions"));
        if (extensions == null)
        {
            return "Extensions can only contain letters, digits, - and _, like .mylock.";
        }

        // The limit counts extensions after duplicates are removed.
        return extensions.Count <= MaxExtraExtensions ? null : $"Up to {MaxExtraExtensions} extra extensions.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new RansomwareRuntime(config);
}
