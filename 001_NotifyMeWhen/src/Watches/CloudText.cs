namespace NotifyMeWhen.Watches;

/// <summary>Text from a cloud service's answer, made safe to show.</summary>
public static class CloudText
{
    /// <summary>Every occurrence of each secret (non-empty ones) replaced by ***.</summary>
    public static string Redact(string text, params string[] secrets)
    {
        foreach (var secret in secrets.Where(s => !string.IsNullOrEmpty(s)).OrderByDescending(s => s.Length))
            text = text.Replace(secret, "***", StringComparison.Ordinal);
        return text;
    }
}

/// <summary>Checks of the cloud watches' settings.</summary>
public static class CloudValidate
{
    /// <summary>
    /// The address of a service as https://host[:port][/path], with no user name, query or
    /// fragment. Null when it is one, with adopted set to it without a trailing slash; otherwise
    /// what is wrong with it.
    /// </summary>
    public static string? HttpsBase(string url, out string adopted)
    {
        adopted = string.Empty;
        var text = (url ?? string.Empty).Trim();
        if (text.Length == 0) return "Enter the service address, starting with https://.";
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0)
            return "The service address must be a web address starting with https://.";
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return "The service address can't hold a user name, a ? query or a # part.";
        adopted = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        return null;
    }
}
