using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Reads the Windows Firewall rules through the HNetCfg.FwPolicy2 COM object,
/// bound late so nothing is referenced at build time. Unless all rules are
/// asked for, only enabled inbound allow rules are reported.
///
/// The identity of a rule is a digest of its name together with what decides
/// the traffic it admits - direction, action, state, protocol, ports, peers,
/// application and service - so any change to a rule reads as one rule gone
/// and another one added.
/// </summary>
public static class FirewallRulesProbe
{
    /// <summary>
    /// Items are keyed by a digest of the rule's content, so editing a rule surfaces as one removal
    /// plus one addition.
    /// </summary>
    public static IReadOnlyList<SnapshotItem> Read(bool allRules)
    {
        var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
            ?? throw new InvalidOperationException("The Windows Firewall isn't available on this PC.");
        // Declared outside the try so the finally can release whichever COM objects were actually
        // obtained.
        dynamic? policy = null, rules = null;
        var items = new Dictionary<string, SnapshotItem>(StringComparer.Ordinal);
        try
        {
            policy = Activator.CreateInstance(type)!;
            rules = policy.Rules;
            foreach (dynamic? rule in (System.Collections.IEnumerable)rules!)
            {
                // The COM enumeration can yield null entries; they are skipped rather than
                // dereferenced.
                if (rule is null) { continue; }
                try
                {
                    var enabled = (bool)rule.Enabled;
                    // The value 1 is taken as inbound; every other direction value counts as
                    // outbound.
                    var inbound = (int)rule.Direction == 1; // NET_FW_RULE_DIR_IN
                    var allow = (int)rule.Action == 1;      // NET_FW_ACTION_ALLOW
                    // With allRules off, a rule must be enabled, inbound and allowing all at once
                    // to be kept.
                    if (!allRules && !(enabled && inbound && allow)) { continue; }
                    var name = (string)(rule.Name ?? string.Empty);
                    var body = $"{(inbound ? "in" : "out")} {(allow ? "allow" : "block")} {(enabled ? "on" : "off")} proto {rule.Protocol} ports {rule.LocalPorts} from {rule.RemoteAddresses} app {rule.ApplicationName} svc {rule.ServiceName}";
                    // The first 24 hex characters are 96 bits of the SHA-256. Two rules with
                    // identical name and body collapse into one dictionary entry.
                    var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name + "|" + body))).Substring(0, 24);
                    items[key] = new SnapshotItem(key, name, body, null, false, false);
                }
                finally { Marshal.ReleaseComObject(rule); }
            }
            return items.Values.ToList();
        }
        finally
        {
            // The rules collection is released before the policy that produced it.
            foreach (var com in new object?[] { rules, policy })
            {
                if (com is not null && Marshal.IsComObject(com)) { Marshal.ReleaseComObject(com); }
            }
        }
    }
}
