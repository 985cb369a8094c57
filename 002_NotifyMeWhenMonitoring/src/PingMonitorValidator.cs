using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Validates a <see cref="PingMonitorConfig"/> before we accept it from a GUI/API caller
/// or save it. Rejects anything that could be abused - an unspecified address, an open relay
/// via a gigantic recipient list, a 0-second poll that hammers the network,
/// or a name that can't be shown back sanely.
/// </summary>
public static partial class PingMonitorValidator {
    /// <summary>Maximum recipients per monitor (guards against mail-relay abuse).</summary>
    public const int MaxRecipients = 10;

    /// <summary>Accepts an IPv4/IPv6 literal or an ASCII host label/domain name. No spaces,
    /// slashes, scripts, wildcards - nothing that isn't a real network address.</summary>
    /// <remarks>
    /// A host name is capped at 253 characters; the bounded repetition keeps the generated
    /// matcher free of backtracking.
    /// </remarks>
    [GeneratedRegex(@"^[A-Za-z0-9._:\-]{1,253}\z")]
    private static partial Regex HostPattern();

    /// <summary>
    /// Checks run in order and the first failure is returned; null means every check passed.
    /// </summary>
    public static string? Validate(PingMonitorConfig c) {
        if (string.IsNullOrWhiteSpace(c.Name) || c.Name.Length > 100 || c.Name.Any(char.IsControl))
            return "Name is required (up to 100 characters, no line breaks).";

        // A null host becomes empty, which fails the one-character minimum, so later checks can
        // assume Host is non-null.
        if (!HostPattern().IsMatch(c.Host ?? string.Empty))
            return "Host must be a host name or IP address (letters, digits, '.', '-', '_', ':'; no spaces).";

        // The pattern admits ':', so IPv6 literals reach this point; only the two unspecified
        // addresses are refused here.
        if (IPAddress.TryParse(c.Host, out IPAddress? ip)
            && (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)))
            return "Host can't be an unspecified address (0.0.0.0 or ::). Use the address of the machine to ping.";

        if (c.IntervalSeconds is < 1 or > 3600)
            return "Ping interval must be between 1 and 3600 seconds.";

        if (c.TimeoutMs is < 100 or > 30000)
            return "Ping timeout must be between 100 and 30000 ms.";

        // Interval is at most 3600, so the product stays within int range; a 1 s interval allows
        // at most a 1000 ms timeout.
        if (c.TimeoutMs > c.IntervalSeconds * 1000)
            return "Ping timeout can't be longer than the ping interval.";

        if (c.FailureThreshold is < 1 or > 1000)
            return "Failure count must be between 1 and 1000.";

        if (c.WindowSeconds is < 1 or > 86400)
            return "Timeframe must be between 1 second and 24 hours.";

        // The window has to be big enough to ever hold FailureThreshold pings, otherwise the
        // count can never be reached and the monitor silently never alerts (easy misconfig).
        long minWindow = (long)c.FailureThreshold * c.IntervalSeconds;
        // For example, 5 failures at one ping every 60 s need a window of at least 300 s.
        if (c.WindowSeconds < minWindow)
            return $"Timeframe is too short: {c.FailureThreshold} failures at one ping every {c.IntervalSeconds}s needs at least {minWindow}s, otherwise it can never alert.";

        return ValidateRecipients(c.Recipients);
    }

    /// <summary>Recipient-list-only check, reused by the start/stop validator so both
    /// monitor types apply the exact same cap and per-address rule.</summary>
    public static string? ValidateRecipients(List<string>? recipients) {
        // A null list is treated the same as an empty one.
        if (recipients is null || recipients.Count == 0)
            return "At least one email recipient is required.";

        if (recipients.Count > MaxRecipients)
            return $"No more than {MaxRecipients} recipients.";

        foreach (string addr in recipients)
            if (!IsValidEmail(addr))
                return $"'{addr}' is not a valid email address.";

        return null;
    }

    /// <summary>Plain address validation.</summary>
    public static bool IsValidEmail(string value) {
        // Null, blank, or over 254 characters is rejected before parsing.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 254)
            return false;
        return MailAddress.TryCreate(value, out MailAddress? parsed)
            && string.Equals(parsed.Address, value, StringComparison.OrdinalIgnoreCase);
    }
}
