/*
 * Describes a watch for new releases of a NuGet package or a GitHub project: its settings form,
 * the checks on those settings, and creation of the runtime that does the polling. Validate tests
 * only the ID that belongs to the chosen source, using generated regexes that have a match
 * timeout.
 */
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Public releases, so the people who maintain what you run can tell you about
/// new versions: a NuGet package, or a GitHub project's latest release.
///
/// GitHub allows 60 unauthenticated requests an hour per IP, shared by everything
/// on that network; the watch's note says so rather than pretending the interval
/// is free.
/// </summary>
public sealed partial class ReleaseWatchType : IWatchType
{
    public string Type => "release";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            new("Source", "Email me when", "Choice", SourceNuGet, Sources.ToList()),
            new("Package", "NuGet package ID", "Text", "", null,
                "e.g. Newtonsoft.Json. Only used for NuGet."),
            new("Repo", "GitHub project", "Text", "", null,
                "owner/name, e.g. dotnet/runtime. Only used for GitHub."),
            new("IncludePrerelease", "Also tell me about pre-releases", "Bool", "false", null,
                "Betas, release candidates and previews."),
        };
        return new WatchTypeInfo(Type, "New software release",
            "Email when a NuGet package or a GitHub project you depend on publishes a new version.",
            DefaultCheckSeconds: 3600, MinCheckSeconds: 300, fields,
            Notice: "Uses the public nuget.org and GitHub APIs without signing in, so there is nothing to set up. " +
                  "GitHub allows 60 requests an hour per network address across everything on it, so keep the check interval at an hour or more. " +
                  "Releases that already exist when the watch starts are not reported.");
    }

    /// <summary>
    /// The order matters: Validate maps index 0 to the package check and index 1 to the repository
    /// check.
    /// </summary>
    public static readonly string[] Sources = [SourceNuGet, SourceGitHub];
    public const string SourceNuGet = "A NuGet package gets a new version";
    public const string SourceGitHub = "A GitHub project publishes a release";

    public string? Validate(WatchConfig config)
    {
        var w = new WatchSettings(config);
        // Only the chosen source's field is checked, so the other field may stay empty.
        return w.ChoiceIndex("Source", Sources) switch
        {
            0 => Safe(PackagePattern(), w.Str("Package"))
                ? null
                : "Enter the NuGet package ID (letters, digits, '.', '_' and '-').",
            1 => Safe(RepoPattern(), w.Str("Repo"))
                ? null
                : "Enter the GitHub project as owner/name, like dotnet/runtime.",
            _ => "Choose what to watch.",
        };
    }

    /// <summary>
    /// A regex that times out counts as no match, so validation fails instead of throwing.
    /// </summary>
    private static bool Safe(Regex regex, string value)
    {
        try { return regex.IsMatch(value); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new ReleaseRuntime(config);

    /// <summary>
    /// Allows 1 to 128 letters, digits, '.', '_' or '-'. \z rejects a trailing newline that $ would
    /// let through, and matching times out after 250 ms.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._\-]{1,128}\z", RegexOptions.None, 250)]
    private static partial Regex PackagePattern();

    /// <summary>
    /// Requires exactly one slash, with 1 to 100 allowed characters on each side: "dotnet/runtime"
    /// matches, while "dotnet" and "a/b/c" do not.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_.\-]{1,100}/[A-Za-z0-9_.\-]{1,100}\z", RegexOptions.None, 250)]
    internal static partial Regex RepoPattern();
}
