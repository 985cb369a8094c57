/*
 * Describes the sign-in watch to the settings form, checks its settings before they can be saved,
 * and supplies helpers that the runtime reuses. GetInfo builds the field list and the notes.
 * Validate checks the settings one by one and returns the first problem as text for the user.
 * IsFieldName and ParseHiddenFields apply the same name rules for Validate and for
 * SyntheticLoginRuntime's constructor. SyntheticUrl.SameSite decides whether two addresses count
 * as one site.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// A watch that logs in to a site, like a person would, and then checks a page.
/// </summary>
public sealed class SyntheticLoginWatchType : IWatchType
{
    /// <summary>
    /// Only one way of signing in exists; a stored value outside Methods still fails validation
    /// through ChoiceIndex.
    /// </summary>
    public const string MethodForm = "HTML form post";
    public static readonly string[] Methods = { MethodForm };
    /// <summary>
    /// MaxHiddenFields (20) also bounds ConsecutiveFailures, both in that field's Max and in
    /// Validate's range check.
    /// </summary>
    public const int MaxHiddenFields = 20;
    /// <summary>
    /// The upper length for the user name and for both page texts.
    /// </summary>
    public const int MaxTextLength = 200;

    public string Type => "synthetic";

    public WatchTypeInfo GetInfo()
    {
        string type = Type;
        string title = "Sign in to a web site and check a page";
        string description = "Email when signing in to a web site fails, or the page you see afterwards is " +
                             "missing the text it should have, or it all takes too long.";
        // A check runs every 15 minutes by default and no more often than every 5, since each
        // check really signs in.
        int defaultIntervalSeconds = 15 * 60;
        int minIntervalSeconds = 5 * 60;

        var fields = new List<WatchField>
        {
            new("Url", "Login page address", "Text", "",
                Hint: "https://..., or http:// only for this PC or an address inside your own network. The page that shows the sign-in form."),
            new("LoginMethod", "Way to sign in", "Choice", MethodForm, Choices: Methods.ToList(), Required: false),
            new("UserFieldName", "Name of the user name box in the form", "Text", "username",
                Hint: "The 'name' of the form field, e.g. username, email or UserName. Find it with your browser's developer tools."),
            new("PassFieldName", "Name of the password box in the form", "Text", "password",
                Hint: "e.g. password or Password."),
            new("UserName", "User name", "Text", "",
                Hint: "Use a test account made for this, not a person's. It is sent to the site's login form."),
            new("Password", "Password", "Password", "",
                Hint: "Stored encrypted on this PC and never shown again. Only ever sent to the site's login form."),
            new("HiddenFields", "Hidden fields to copy (optional)", "Text", "",
                Required: false, Hint: "Comma separated names, e.g. __RequestVerificationToken. Empty: every hidden field of the login form is copied."),
            new("AllowOtherHost", "Allow the login form and redirects to go to another site", "Bool", "false",
                Required: false,
                Hint: "Off: the form, the redirects and the check page must all stay on the login page's own site. " +
                             "Turn on only for single sign-on that really sends you elsewhere; the password then goes to wherever the form says."),
            new("CheckUrl", "Page to check after signing in", "Text", "",
                Hint: "A page that only shows when you are signed in."),
            new("MustContain", "That page must contain", "Text", "",
                Hint: "Text that proves you are signed in, e.g. Sign out. Not case sensitive."),
            new("MustNotContain", "That page must not contain (optional)", "Text", "",
                Required: false, Hint: "e.g. Sign in, which means you were sent back to the login page."),
            new("MaxSeconds", "Everything must take less than (seconds)", "Number", "15", Required: false, Min: 1, Max: 100),
            new("ConsecutiveFailures", "Email me after this many failures in a row", "Number", "2", Required: false, Min: 1, Max: MaxHiddenFields),
        };

        // The figures quoted here (1 MB, 30 seconds, 5 redirects) match MaxPageBytes, RequestLimit
        // and MaxRedirects in the runtime, so changing either side means changing the other.
        string notes = "Every check really signs in, with the account you give. Use a dedicated test account and a generous interval: " +
                       "repeated failed sign-ins can lock an account. Only forms that are posted (method=post) with a user name and a " +
                       "password box are supported. A fresh session is used each time and nothing is kept. Pages are read up to 1 MB, each " +
                       "request gets 30 seconds, redirects are followed up to 5 times, and certificate errors are failures. The email names " +
                       "the step that failed and the HTTP status, never the page, the user name or the password.";

        return new WatchTypeInfo(type, title, description, defaultIntervalSeconds, minIntervalSeconds, fields, notes);
    }

    /// <summary>What is wrong with the settings, or null if nothing; the Add and Save buttons stay off while there is anything.</summary>
    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);

        // The login address is checked first; the later new Uri calls rely on both addresses
        // having passed ValueUrl.Check.
        string? badUrl = ValueUrl.Check(settings.Str("Url", ""));
        if (badUrl is not null) { return badUrl; }

        if (settings.ChoiceIndex("LoginMethod", Methods) < 0) { return "Choose how to sign in."; }

        string userField = settings.Str("UserFieldName", "username");
        string passField = settings.Str("PassFieldName", "password");
        if (!IsFieldName(userField) || !IsFieldName(passField))
        {
            return "The form field names can only contain letters, digits and _ . : - [ ] (up to 80).";
        }

        // The comparison is case-sensitive, so "User" and "user" are accepted as different names.
        if (string.Equals(userField, passField, StringComparison.Ordinal))
        {
            return "The user name box and the password box need different names.";
        }

        int length = settings.Str("UserName", "").Length;
        if (length == 0 || length > MaxTextLength) { return $"Enter the user name (up to {MaxTextLength} characters)."; }

        // Only the problem text matters here; the parsed names are discarded.
        string? hiddenProblem = ParseHiddenFields(settings.Str("HiddenFields", ""), out _);
        if (hiddenProblem is not null) { return hiddenProblem; }

        string? badCheck = ValueUrl.Check(settings.Str("CheckUrl", ""));
        // Reuses the address message, reworded so it names the page to check.
        if (badCheck is not null) { return badCheck.Replace("web address", "address of the page to check"); }
        if (!settings.Bool("AllowOtherHost", false) && !SyntheticUrl.SameSite(new Uri(settings.Str("Url", "")), new Uri(settings.Str("CheckUrl", ""))))
        {
            return "The page to check must be on the same site as the login page (or turn on 'Allow ... another site').";
        }

        length = settings.Str("MustContain", "").Length;
        if (length == 0 || length > MaxTextLength) { return $"Enter the text the page must contain (up to {MaxTextLength} characters)."; }
        if (settings.Str("MustNotContain", "").Length > MaxTextLength)
        {
            return $"The text the page must not contain is too long (up to {MaxTextLength} characters).";
        }

        // The length variable is reused for the numbers; values outside 1..100 are refused here,
        // although the runtime would clamp them.
        length = settings.Int("MaxSeconds", 15);
        if (length < 1 || length > 100) { return "The time limit must be between 1 and 100 seconds."; }

        length = settings.Int("ConsecutiveFailures", 2);
        if (length < 1 || length > MaxHiddenFields) { return "The number of failures in a row must be between 1 and 20."; }

        return null;
    }

    /// <summary>Field and form names: letters, digits and a few symbols (enough for ASP.NET names such as __RequestVerificationToken).</summary>
    public static bool IsFieldName(string name)
    {
        // Accepts 1 to 80 ASCII letters, digits or _ . : - [ ]; e.g. "user[email]" passes and
        // "user name" fails on the space.
        return name.Length is >= 1 and <= 80 &&
               name.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '.' or ':' or '-' or '[' or ']');
    }

    /// <summary>Reads the comma separated names of the hidden fields to copy; the first problem it finds, if any, otherwise null.</summary>
    public static string? ParseHiddenFields(string text, out List<string> names)
    {
        names = new List<string>();
        // An empty setting gives no names, which the field hint describes as copying every hidden
        // field.
        if (text.Length == 0) { return null; }
        foreach (string chunk in text.Split(','))
        {
            string name = chunk.Trim();
            // Empty pieces from doubled or trailing commas are skipped, so "a,,b," gives a and b.
            if (name.Length == 0) { continue; }
            if (!IsFieldName(name))
            {
                // Parsing stops at the first bad name, leaving only the names read before it.
                return "The hidden field names can only contain letters, digits and _ . : - [ ] (up to 80 each).";
            }
            names.Add(name);
        }
        // The count is checked only after every name has been read, so 21 valid names return this
        // message with all 21 in names.
        return names.Count <= MaxHiddenFields ? null : $"Use at most {MaxHiddenFields} hidden field names.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SyntheticLoginRuntime(config);
}

/// <summary>
/// Shared by Validate and the runtime constructor, so both apply one rule for what counts as the
/// same site.
/// </summary>
public static class SyntheticUrl
{
    /// <summary>True if the two are the same site: host (without case) and port, with https at least as secure as http.</summary>
    public static bool SameSite(Uri a, Uri b)
    {
        // Hosts are compared without case, so Example.com and example.com match.
        if (!string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)) { return false; }
        // This holds in one direction only: an https first address with an http second fails,
        // while http then https passes.
        if (a.Scheme == Uri.UriSchemeHttps && b.Scheme != Uri.UriSchemeHttps) { return false; }
        return a.Port == b.Port || (a.IsDefaultPort && b.IsDefaultPort);
    }
}
