using System.Linq;
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Azure DevOps watch type: watches an organisation, project, branch or work
/// item set and emails when something the user asked for happens.
/// </summary>
public sealed partial class AzureDevOpsWatchType : IWatchType
{
    public string Type => "ado";

    /// <summary>The question is "the thing you are waiting on has failed".</summary>
    public const string ModeBuildFails = "A pipeline run fails";
    /// <summary>The question is "has the thing you are waiting on finished at all".</summary>
    public const string ModeBuildDone = "A pipeline run finishes (any result)";
    /// <summary>The question is "someone put work on my desk".</summary>
    public const string ModeBug = "A bug is assigned to me";
    /// <summary>The question is "someone is waiting on my review".</summary>
    public const string ModePr = "A pull request needs my review";

    /// <summary>
    /// Order matters: ChoiceIndex returns positions into this array, and the Mode field offers
    /// these same strings as its choices.
    /// </summary>
    public static readonly string[] Modes =
    {
        ModeBuildFails, ModeBuildDone, ModeBug, ModePr,
    };

    /// <summary>
    /// Organisation names are DNS labels: letters, digits, hyphens, and they
    /// cannot start with a hyphen.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9\-]{0,49}\z", RegexOptions.None, 250)]
    private static partial Regex OrgPattern();

    /// <summary>
    /// Project names: anything outside this set is rejected rather than
    /// escaped.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9 ._\-]{0,63}\z", RegexOptions.None, 250)]
    private static partial Regex ProjectPattern();

    /// <summary>
    /// Branch names are refs, not free text. Spaces, quotes and control
    /// characters are not branches, so they are refused here rather than
    /// encoded.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._\-/]{1,200}\z", RegexOptions.None, 250)]
    private static partial Regex BranchPattern();

    public WatchTypeInfo GetInfo() => new(
        Type: Type,
        DisplayName: "Azure DevOps",
        Description: "Email when a pipeline run fails or finishes, a bug is assigned to you, or a pull request needs your review.",
        DefaultCheckSeconds: 120,
        MinCheckSeconds: 30,
        Fields:
        [
            new WatchField("Mode", "Email me when", WatchFieldKind.Choice,
                Default: ModeBuildFails,
                Choices: Modes.ToList()),

            new WatchField("Organization", "Organization", WatchFieldKind.Text,
                Default: string.Empty,
                Required: true,
                Hint: "The name in https://dev.azure.com/<name>."),

            new WatchField("Project", "Project", WatchFieldKind.Text,
                Default: string.Empty,
                Hint: "Required for pipelines and pull requests. For bugs, empty means every project."),

            new WatchField("Pat", "Personal access token", WatchFieldKind.Password,
                Default: string.Empty,
                Required: true,
                Hint: "Stored encrypted on this PC and never shown again."),

            new WatchField("Branch", "Branch (pipelines only)", WatchFieldKind.Text,
                Default: "main",
                Hint: "e.g. main. Empty means every branch."),

            new WatchField("NameContains", "Pipeline name contains (optional)", WatchFieldKind.Text,
                Default: string.Empty),

            new WatchField("IncludeDetails", "Include pipeline, bug and pull request titles in the email", WatchFieldKind.Bool,
                Default: "false",
                Hint: "Titles can name customers or products and leave this PC through the SOLMEVIO email relay. Off: the alert only gives counts."),
        ],
        Notice: "Create the token in Azure DevOps (User settings > Personal access tokens) with READ-ONLY scopes: Build (read) for pipelines, Code (read) for pull requests, Work Items (read) for bugs. It sees what you see. Anything that is already there when the watch starts is not reported.");

    public string? Validate(WatchConfig config)
    {
        var values = new WatchSettings(config);

        // A negative index means the stored mode matches none of the listed choices, so later
        // checks can index Modes safely.
        var modeIndex = values.ChoiceIndex("Mode", Modes);
        if (modeIndex < 0)
        {
            return "Choose when to be emailed.";
        }

        // The organisation is checked even when empty: the pattern needs at least one character,
        // so an empty or missing name is refused here.
        if (!Safe(OrgPattern(), values.Str("Organization", "")))
        {
            return "Organization can only contain letters, digits and '-'.";
        }
        var project = values.Str("Project", "");
        // The project pattern runs only on a non-empty value, so the bug mode's empty project
        // passes; the emptiness rule for other modes follows below.
        if (project.Length > 0 && !Safe(ProjectPattern(), project))
        {
            return "Project name can only contain letters, digits, spaces and . _ -";
        }
        // An empty project is allowed only for the bug mode, where it means every project;
        // pipelines and pull requests need one.
        if (project.Length == 0 && Modes[modeIndex] != ModeBug)
        {
            return "Enter the project.";
        }
        var branch = values.Str("Branch", "");
        // An empty branch skips the pattern and means every branch; a non-empty one must be 1 to
        // 200 ref characters with no spaces or quotes.
        if (branch.Length > 0 && !Safe(BranchPattern(), branch))
        {
            return "Branch can only contain letters, digits and . _ - /";
        }
        // Null means the config is valid; any string is the message shown to the user.
        return null;
    }

    /// <summary>
    /// Matches the value against the pattern; a match that runs past the
    /// pattern's 250ms timeout counts as no match.
    /// </summary>
    private static bool Safe(Regex regex, string value)
    {
        try
        {
            // The patterns end in \z rather than $, so a trailing newline cannot slip past the
            // match.
            return regex.IsMatch(value);
        }
        catch (RegexMatchTimeoutException)
        {
            // A timed-out match is treated as invalid input, so a slow value is refused rather
            // than accepted or thrown to the caller.
            return false;
        }
    }

    /// <summary>
    /// The runtime is built from the config as given; callers are expected to have run Validate
    /// first.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => new AzureDevOpsRuntime(config, null);
}
