using System.Text.RegularExpressions;

namespace NotifyMeWhen.Ssms;

// net48 has no regex source generator: the Regex comes from the [GeneratedRegex] on the declaration.
public static partial class SsmsTitleParser
{
    private static partial Regex TitlePattern() => GeneratedRegexAttribute.For(typeof(SsmsTitleParser));
}
