using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace NotifyMeWhen.Security;

/// <summary>Certificate checks for the servers the service sends to.</summary>
public static class SiteSsl
{
    /// <summary>
    /// With no thumbprint, null: the system's own validation. With one, the server's certificate is
    /// accepted when it is that certificate (a self-signed internal server), else only when valid.
    /// </summary>
    public static RemoteCertificateValidationCallback? MatchThumbprint(string? thumbprint)
    {
        var wanted = (thumbprint ?? string.Empty).Replace(" ", string.Empty).Replace(":", string.Empty);
        if (wanted.Length == 0) return null;
        return (_, certificate, _, errors) => errors == SslPolicyErrors.None
            || (certificate is not null && string.Equals(new X509Certificate2(certificate).Thumbprint, wanted, StringComparison.OrdinalIgnoreCase));
    }
}
