/*
 * Detects root certificate authorities newly trusted or removed on this PC. On each check, the
 * runtime built by RootCertificatesWatchType calls RootCertificatesProbe.Read, which opens the
 * machine Trusted Root and AuthRoot stores, and optionally the service account's Root store, and
 * flattens every certificate into snapshot items keyed by store and thumbprint. SnapshotRuntime
 * compares successive snapshots, and Report turns the diff into at most two alerts. The store and
 * thumbprint stored in each key are parsed back out later to write the email text.
 */
using System.Security.Cryptography.X509Certificates;

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// New root certificate authorities trusted by this PC. A rogue root is how someone lets
/// themselves read traffic that Windows encrypted, and how signed-software checks get
/// fooled.
/// This reads the Trusted Root store and the AuthRoot store of this PC, and optionally the
/// Trusted Root store of the account running the service.
/// What's already there when the watch starts is taken as normal and never reported.
/// </summary>
public sealed class RootCertificatesWatchType : IWatchType
{
    /// <summary>
    /// The same string as the type constant returned by GetInfo.
    /// </summary>
    public string Type => "rootcerts";

    public WatchTypeInfo GetInfo()
    {
        const string type = "rootcerts";
        const string name = "New trusted root certificate installed";
        const string description = "Email when a new certificate authority is trusted by this PC. A rogue root lets someone read encrypted traffic or sign software that Windows will trust.";
        // The default check is every 15 minutes, and the minimum is one minute.
        const int defaultIntervalSeconds = 900;
        const int minimumIntervalSeconds = 60;
        List<WatchField> fields =
        [
            new("AlsoCurrentUser", "Also watch the Trusted Root store of the account running the service", "Bool", "false",
                Hint: "The service runs as SYSTEM, so this is SYSTEM's own store, not a person's. Mostly useful when the service runs as a user."),
            new("ReportRemoved", "Also tell me when one is removed", "Bool", "false"),
            new("IncludeDetails", "Include the certificate names in the email", "Bool", "false",
                Hint: "Certificate subjects are usually public authority names, but a company's private authority names the company, and they leave this PC through the SOLMEVIO email relay."),
        ];
        return new (type, name, description, defaultIntervalSeconds, minimumIntervalSeconds, fields,
            Notice: "Watches the Trusted Root Certification Authorities store and the AuthRoot store of this PC. This is about new authorities, not about certificates expiring. Windows Update adds well-known public authorities to the AuthRoot store from time to time; those are reported as well, and the email says which store. Certificates already there when the watch starts are not reported.");
    }

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => Create(config, read: null);

    /// <summary>For testing: <paramref name="read"/> replaces the certificate-store read.</summary>
    public IWatchRuntime Create(WatchConfig config, Func<IReadOnlyList<SnapshotItem>>? read)
    {
        WatchSettings settings = new(config);
        bool currentUser = settings.Bool("AlsoCurrentUser");
        bool removed = settings.Bool("ReportRemoved");
        bool details = settings.Bool("IncludeDetails");
        // The read lambda captures currentUser when the runtime is created, so every check reads
        // the same set of stores. Report gets removed and details the same way, so a changed
        // setting only takes effect in a newly created runtime.
        return new SnapshotRuntime(read ?? (() => RootCertificatesProbe.Read(currentUser)),
            new SnapshotOptions("trusted root certificate", true, removed, false, details, details),
            (ctx, diff) => RootCertificatesProbe.Report(ctx, diff, removed, details));
    }
}

public static class RootCertificatesProbe
{
    /// <summary>One trusted root certificate. Store is "LM-Root", "LM-AuthRoot" or "CU-Root".</summary>
    public sealed record CertInfo(string Store, string Thumbprint, string Subject, string Issuer);

    public static string StoreName(string store) => store switch
    {
        "LM-Root" => "Trusted Root store",
        "LM-AuthRoot" => "AuthRoot store (Windows Update)",
        "CU-Root" => "service account's Trusted Root store",
        _ => store,
    };

    /// <summary>The snapshot: one entry per certificate, keyed by store and thumbprint.</summary>
    public static IReadOnlyList<SnapshotItem> Summarize(IEnumerable<CertInfo> certs)
    {
        // Keys are compared ordinally, but the thumbprint is uppercased first, so "ab12" and
        // "AB12" in LM-Root both become "cert:LM-Root:AB12" and the later one wins. The same
        // certificate in two stores stays as two entries.
        Dictionary<string, SnapshotItem> byKey = new(StringComparer.Ordinal);
        // Certificates with an empty thumbprint get no key and are dropped.
        foreach (CertInfo c in certs.Where(c => c.Thumbprint.Length > 0))
        {
            string key = "cert:" + c.Store + ":" + c.Thumbprint.ToUpperInvariant();
            // The issuer is the item's detail. ReadStore leaves it empty for self-signed
            // certificates.
            byKey[key] = new SnapshotItem(key, c.Subject.Length > 0 ? c.Subject : "(no subject)", c.Issuer);
        }
        return [.. byKey.Values];
    }

    /// <summary>
    /// The key is split at most three ways, so "cert:LM-Root:AB12" gives "LM-Root". A key without a
    /// second part gives "".
    /// </summary>
    private static string StoreOf(string key) => key.Split(':', 3).ElementAtOrDefault(1) ?? "";

    private static string Describe(SnapshotEntry e)
    {
        string thumb = e.Key.Split(':', 3).ElementAtOrDefault(2) ?? "";
        // The subject is clipped to 120 characters. Only the first 12 thumbprint characters are
        // shown, out of the 40 hex characters of a SHA-1 thumbprint, and "..." follows even when
        // the thumbprint is shorter.
        return $"{WatchText.Clip(e.Label, 120)} [{StoreName(StoreOf(e.Key))}, thumbprint {(thumb.Length > 12 ? thumb[..12] : thumb)}...]";
    }

    /// <summary>
    /// Groups are ordered ordinally by store tag, so "CU-Root" comes before "LM-AuthRoot", which
    /// comes before "LM-Root". Example: "1 in the AuthRoot store (Windows Update), 2 in the Trusted
    /// Root store".
    /// </summary>
    private static string StoreSummary(IEnumerable<SnapshotEntry> entries) =>
        string.Join(", ", entries.GroupBy(e => StoreOf(e.Key)).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Count()} in the {StoreName(g.Key)}"));

    /// <summary>What has just been trusted or removed.</summary>
    public static List<WatchEvent> Report(WatchContext ctx, SnapshotDiff d, bool reportRemoved, bool details)
    {
        List<WatchEvent> events = [];
        // An empty diff yields an empty list. Removals are only reported when the setting asks for
        // them.
        if (d.Added.Count > 0)
        {
            events.Add(WatchText.Alert(ctx,
                SecurityLines.Plural(d.Added.Count, "new trusted root certificate", "new trusted root certificates") + $" installed ({StoreSummary(d.Added)})",
                SecurityLines.Names(d.Added.Select(Describe).ToList(), details,
                    "Turn on 'Include the certificate names' to see which.")));
        }
        if (reportRemoved && d.Removed.Count > 0)
        {
            events.Add(WatchText.Alert(ctx,
                SecurityLines.Plural(d.Removed.Count, "trusted root certificate", "trusted root certificates") + $" removed ({StoreSummary(d.Removed)})",
                SecurityLines.Names(d.Removed.Select(Describe).ToList(), details,
                    "Turn on 'Include the certificate names' to see which.")));
        }
        return events;
    }

    public static IReadOnlyList<SnapshotItem> Read(bool includeCurrentUser)
    {
        List<CertInfo> certs = [];
        // A failure to open the machine Root store fails the whole check. A missing AuthRoot store
        // is skipped, and the account's Root store is required once it is requested.
        ReadStore("LM-Root", "Root", StoreLocation.LocalMachine, required: true, certs);
        ReadStore("LM-AuthRoot", "AuthRoot", StoreLocation.LocalMachine, required: false, certs);
        if (includeCurrentUser)
            ReadStore("CU-Root", "Root", StoreLocation.CurrentUser, required: true, certs);
        return Summarize(certs);
    }

    private static void ReadStore(string tag, string name, StoreLocation location, bool required, List<CertInfo> into)
    {
        using X509Store store = new(name, location);
        try
        {
            // OpenExistingOnly makes a missing store throw instead of being created, which is what
            // lets the optional AuthRoot case be skipped.
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        }
        catch (System.Security.Cryptography.CryptographicException) when (!required)
        {
            // The AuthRoot store may not exist on every Windows install.
            return;
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // The system message is clipped to 160 characters before it becomes the check's error.
            throw new WatchCheckException($"Can't open the {StoreName(tag)}: {WatchText.Clip(ex.Message, 160)}");
        }
        foreach (X509Certificate2 c in store.Certificates)
        {
            // Each certificate is disposed once its fields are copied. The issuer is blanked when
            // it equals the subject, so self-signed roots carry no detail.
            using (c)
                into.Add(new CertInfo(tag, c.Thumbprint, c.Subject, c.Issuer == c.Subject ? "" : c.Issuer));
        }
    }
}
