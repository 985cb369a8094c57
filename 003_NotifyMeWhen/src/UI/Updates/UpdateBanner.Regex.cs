using System.Text.RegularExpressions;

namespace NotifyMeWhen.UI.Updates;

// net48 has no regex source generator: the Regex comes from the [GeneratedRegex] on the declaration.
internal sealed partial class UpdateBanner
{
    private static partial Regex WebLink() => GeneratedRegexAttribute.For(typeof(UpdateBanner));
}
