using System.Net;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// "A domain's mail DNS records are wrong": reads the domain's SPF record and its DMARC record
/// (_dmarc.domain) as TXT and emails when one is missing or SPF is there more than once (which
/// makes receivers ignore it), and again when they are right.
/// </summary>
public sealed class MailDnsWatchType : IWatchType
{
    public string Type => "maildns";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "A domain's SPF or DMARC record is missing",
        "Email when the SPF or DMARC record of a mail domain disappears or is broken, so mail from it starts landing in spam, and again when it is fixed.",
        DefaultCheckSeconds: 3600,
        MinCheckSeconds: 300,
        Fields:
        [
            new("Domain", "Mail domain", "Text", "", Required: true, Hint: "The part after the @, for example contoso.com."),
            new("DnsServer", "DNS server (optional)", "Text", "",
                Hint: "An IP address such as 1.1.1.1. Empty uses this PC's DNS servers."),
            new("ConsecutiveChecks", "Must be wrong for (checks in a row)", "Number", "2", Min: 1, Max: 100),
        ],
        Notice: "Reads public DNS only (two TXT lookups per check). A lookup that fails shows as an error, never as a missing record.");

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        if (NetInput.CheckHost(s.Str("Domain"), false, out _) is { } domain) return "The domain " + domain;
        var server = s.Str("DnsServer").Trim();
        return server.Length == 0 || IPAddress.TryParse(server, out _) ? null : "The DNS server must be an IP address, such as 1.1.1.1.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new MailDnsRuntime(config);
}

/// <summary>Two TXT lookups per check, judged by <see cref="Problems"/>.</summary>
public sealed class MailDnsRuntime(WatchConfig config) : IWatchRuntime
{
    private readonly WatchSettings _s = new(config);

    /// <summary>What is wrong with the domain's SPF (its TXT records) and DMARC (_dmarc's TXT records); empty when nothing.</summary>
    public static List<string> Problems(IReadOnlyList<string> domainTxt, IReadOnlyList<string> dmarcTxt)
    {
        var problems = new List<string>();
        var spf = domainTxt.Count(t => t.TrimStart().StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase));
        if (spf == 0) problems.Add("no SPF record (a TXT record starting v=spf1)");
        else if (spf > 1) problems.Add($"{spf} SPF records; receivers ignore SPF unless there is exactly one");
        if (!dmarcTxt.Any(t => t.TrimStart().StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase)))
            problems.Add("no DMARC record (a TXT record at _dmarc starting v=DMARC1)");
        return problems;
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var domain = _s.Str("Domain").Trim().TrimEnd('.');
        if (NetInput.CheckHost(domain, false, out _) is { } bad) return WatchCheckResult.Error("The domain " + bad);
        IPAddress? server = IPAddress.TryParse(_s.Str("DnsServer").Trim(), out var ip) ? ip : null;
        List<string> problems;
        try
        {
            problems = Problems(await DnsTxtClient.QueryAsync(domain, server, ct), await DnsTxtClient.QueryAsync("_dmarc." + domain, server, ct));
        }
        catch (WatchCheckException ex)
        {
            return WatchCheckResult.Error(ex.Message);
        }
        var summary = problems.Count == 0 ? $"{domain}: SPF and DMARC records are in place." : $"{domain}: " + string.Join("; ", problems) + ".";
        return LatchedOutcome.Judge(ctx, _s.Int("ConsecutiveChecks", 2), problems.Count > 0, summary,
            $"the mail DNS records of {domain} are wrong", $"the mail DNS records of {domain} are right again");
    }
}
