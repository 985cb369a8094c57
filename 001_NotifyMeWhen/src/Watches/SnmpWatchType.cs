/*
 * Defines the "snmp" watch type: GetInfo describes the form and its limits, Validate checks a
 * filled-in config, and CreateRuntime hands the config to SnmpRuntime. Validate and SnmpRuntime
 * share the static Rules parser, so both read the Oids cell by the same rules. Validate stops at
 * the first problem, in form order: device, port, community, then the OID lines.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Read values from a device over SNMP version 2c: a switch's port state, a UPS's battery and load, a printer's
/// supply levels and error state. OIDs to read, with a condition on each (a value equal to, less than,
/// greater than, different from, or changed since the last run). Read only: Get requests, never a Set.
/// </summary>
public sealed class SnmpWatchType : IWatchType
{
    public string Type => "snmp";

    public WatchTypeInfo GetInfo() => new(
        Type: Type,
        DisplayName: "SNMP value",
        Description: "Email when a value read from a network device over SNMP meets a condition: a switch port goes down, "
            + "a UPS runs on battery, a printer reports an error.",
        DefaultCheckSeconds: 300,
        MinCheckSeconds: 30,
        Fields:
        [
            new("Host", "Device (host name or IP address)", "Text",
                Required: true),
            new("Port", "SNMP port", "Number", "161", Min: 1, Max: 65535),
            new("Community", "Community string", "Password", Hint:
                "The read-only community of the device. Stored encrypted on this PC and sent only to this device. "
                + "SNMP v2c sends it unencrypted across your network, so use a read-only one.",
                Required: true),
            new("Oids", "What to read", "MultiLine",
                Hint: "One per line: OID  operator  value  label. Operators: =  !=  <  >  <=  >=  and 'changed' (no value). "
                    + "Example: 1.3.6.1.2.1.2.2.1.8.3 != 1 Uplink port 3. Alerts when the condition is true. "
                    + "Up to 20 lines. # starts a comment line.",
                Required: true),
            new("Checks", "Must be true for (checks in a row)", "Number", "2", Min: 1, Max: 100,
                Hint: "One email when a condition has been true this many checks in a row, and one when it clears. "
                    + "'changed' lines email at every change."),
            new("TimeoutSeconds", "Wait for an answer (seconds)", "Number", "3", Min: 1, Max: 10,
                Hint: "Each request is tried three times."),
            new("IncludeValues", "Include the readings in the email", "Bool", "true",
                Hint: "Readings from the device (counts, states, names, text) leave this PC through the SOLMEVIO email relay. "
                    + "Off: the email only says which condition is met."),
        ],
        Notice: "SNMP version 2c, read only (Get requests; it can't send a Set). "
            + "A device that doesn't answer shows as an error naming the device, not as an alert. "
            + "OIDs must be under 1.3.6.1. "
            + "'changed' lines treat the first reading as the baseline and do not report it. "
            + "The community string is never put in an email, a log or the test result.");

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);

        // A host that fails CheckHost is rejected before any address check; CheckAddress runs only
        // when CheckHost gave back an address.
        if (NetInput.CheckHost(s.Str("Host"), allowIp: true, out var address) is { } problem)
        {
            return "The device " + problem;
        }
        if (address is not null && NetInput.CheckAddress(address) is { } addressProblem)
        {
            return "The device " + addressProblem;
        }

        // An empty Port reads as the default 161, which passes the range check.
        var port = s.Int("Port", 161);
        if (port is < 1 or > 65535)
        {
            return "The port must be from 1 to 65535.";
        }
        if (s.Str("Community").Length > 255)
        {
            return "The community string is too long.";
        }
        // Rules returns the rules read up to the first bad line along with its message, so the
        // message is checked first and the partial list is not used.
        var rules = Rules(s.Str("Oids"), out var rulesProblem);
        if (rulesProblem is not null)
        {
            return rulesProblem;
        }
        // A cell with only blank or # lines parses without error but yields no rules, which is
        // caught here.
        if (rules.Count == 0)
        {
            return "Enter at least one OID to read.";
        }
        return null;
    }

    /// <summary>The Oids cell, read into its rules: legible, no more than <see cref="SnmpRule.MaxRules"/>, and with no rule twice.</summary>
    internal static List<SnmpRule> Rules(string text, out string? error)
    {
        error = null;
        var rules = new List<SnmpRule>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Comment lines are dropped before the count, so they don't use up any of the MaxRules
        // places.
        foreach (var line in NetInput.Lines(text).Where(l => !l.StartsWith('#')))
        {
            // The limit is checked before a line is parsed: with 20 rules already read, a 21st
            // line gets "Up to 20 lines." whether or not it is well formed.
            if (rules.Count >= SnmpRule.MaxRules)
            {
                error = $"Up to {SnmpRule.MaxRules} lines.";
                return rules;
            }
            if (SnmpRule.TryParse(line, out var rule) is { } problem)
            {
                error = "'" + WatchText.Clip(line, 50) + "': " + problem;
                return rules;
            }
            // The key holds the OID as FormatOid writes it, plus the operator and operand, so the
            // same OID may appear again with another condition, but "x changed" twice is rejected.
            if (!seen.Add(rule!.Key))
            {
                error = "'" + WatchText.Clip(line, 50) + "' is in the list twice.";
                return rules;
            }
            rules.Add(rule!);
        }
        return rules;
    }

    /// <summary>
    /// The runtime gets the raw config; the second argument is passed as null here.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => new SnmpRuntime(config, null);
}
