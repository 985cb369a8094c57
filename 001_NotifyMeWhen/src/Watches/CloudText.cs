namespace NotifyMeWhen.Watches;

/// <summary>Text from a cloud answer made safe to show: the secrets that went into the request are taken out.</summary>
public static class CloudText
{
    /// <summary>Every non-empty secret, as written and as it looks escaped in a URL, becomes "***".</summary>
    public static string Redact(string? text, params string?[] secrets)
    {
        var result = text ?? string.Empty;
        foreach (var secret in secrets)
        {
            if (string.IsNullOrEmpty(secret)) continue;
            result = result.Replace(secret, "***", StringComparison.Ordinal)
                           .Replace(Uri.EscapeDataString(secret), "***", StringComparison.Ordinal);
        }
        return result;
    }
}

/// <summary>Checks of the service addresses a cloud watch is given.</summary>
public static class CloudValidate
{
    /// <summary>
    /// Null when the text is a service's base address that a token may be sent to: https (plain
    /// http only to this machine), no user name, query or fragment. adopted is the address without
    /// its trailing slash, ready for a path to be added.
    /// </summary>
    public static string? HttpsBase(string url, out string adopted)
    {
        adopted = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            return "Enter the service's address, starting with https://.";
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            return "The address must start with https:// so the token is not sent in the clear.";
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return "Enter only the service's address, without a user name, '?' or '#'.";
        adopted = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        return null;
    }
}

/// <summary>Checks a web address a watch reads from.</summary>
public static class ValueUrl
{
    public const int MaxLength = 2000;

    /// <summary>Null when the text is a full http or https web address without a user name or password in it.</summary>
    public static string? Check(string url)
    {
        if (url.Length == 0 || url.Length > MaxLength
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host.Length == 0
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return "Enter the full web address, starting with http:// or https://.";
        if (uri.UserInfo.Length > 0)
            return "The web address can't hold a user name or password.";
        return null;
    }
}
