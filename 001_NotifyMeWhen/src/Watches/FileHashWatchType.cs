/*
 * Sets up the filehash watch. The operator's path text is parsed the same way by Validate and
 * CreateRuntime. CreateRuntime captures the parsed list in a closure, so FileHashProbe.Read hashes
 * the same paths on every snapshot that SnapshotRuntime compares. Validate enforces MaxFiles, and
 * the probe enforces MaxBytes.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Changes to particular files, compared by a digest of their bytes (see
/// FileHashProbe). The event carries the path and the kind, never the file's
/// contents.
/// </summary>
public sealed class FileHashWatchType : IWatchType
{
    public const int MaxFiles = 25;
    /// <summary>
    /// This is 100 × 1024 × 1024 = 104,857,600 bytes. FileHashProbe reports a longer file by its
    /// length instead of a digest.
    /// </summary>
    public const long MaxBytes = 100L * 1024 * 1024;

    public string Type => "filehash";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Chosen files changed",
        "Email when the contents of particular files change: the hosts file, a config file, a license file.",
        300,
        15,
        [
            new("Paths", "Files (one per line)", "MultiLine",
                @"%SystemRoot%\System32\drivers\etc\hosts", null,
                @"Full paths; %SystemRoot% style variables work. Up to 25 files of up to 100 MB each, e.g. C:\App\appsettings.json", true),
            new("ReportMissing", "Also tell me when a file disappears or appears", "Bool", "true"),
        ],
        "Compares a fingerprint (SHA-256) of each file. The contents are never read by anything else or sent; the email only names which file changed. Files already as they are when the watch starts are the baseline.");

    /// <summary>
    /// Splitting on both CR and LF, with empty entries dropped, leaves no blank paths from CRLF
    /// input. Variables are expanded before duplicates are removed case-insensitively, so
    /// %SystemRoot%\x and C:\Windows\x become one entry when SystemRoot is C:\Windows.
    /// </summary>
    public static List<string> ParsePaths(string text) => text
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(Environment.ExpandEnvironmentVariables)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    public string? Validate(WatchConfig config)
    {
        var paths = ParsePaths(new WatchSettings(config).Str("Paths", ""));
        if (paths.Count == 0) { return "Enter at least one file."; }
        if (paths.Count > MaxFiles) { return $"Up to {MaxFiles} files."; }
        // IsPathFullyQualified rejects relative paths and drive-relative ones such as C:foo.
        return paths.Any(p => !Path.IsPathFullyQualified(p))
            ? @"Every file must be a full path, like C:\App\appsettings.json."
            : null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        var paths = ParsePaths(settings.Str("Paths", ""));
        var reportMissing = settings.Bool("ReportMissing", true);
        return new SnapshotRuntime(
            () => FileHashProbe.Read(paths),
            new SnapshotOptions("watched file", reportMissing, reportMissing, true, true, false), null);
    }
}
