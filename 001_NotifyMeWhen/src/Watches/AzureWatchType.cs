using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Watch type "Azure resource problem": stopped virtual machines, spending over a budget, dead-lettered
/// Service Bus messages, or a spike of Application Insights exceptions.</summary>
public sealed partial class AzureWatchType : IWatchType
{
    // The mode strings are stored in WatchConfig, so they stay in their written form.
    /// <summary>Mode: a virtual machine is not running (stopped, deallocated, failed, suspended, ...).</summary>
    public const string VmMode = "A virtual machine is stopped or deallocated";
    /// <summary>Mode: a Cost Management budget's actual spend passed its percentage.</summary>
    public const string BudgetMode = "Spending passes a budget";
    /// <summary>Mode: a Service Bus queue has dead-lettered (undeliverable) messages.</summary>
    public const string QueueMode = "A Service Bus queue has dead-lettered messages";
    /// <summary>Mode: an Application Insights application's exception count spiked in a window.</summary>
    public const string InsightsMode = "Application Insights exceptions spike";
    /// <summary>Maximum number of virtual machine names in the setting.</summary>
    public const int MaxVmNames = 100;
    /// <summary>Azure AD tenant: a GUID or a domain name (contoso.onmicrosoft.com).</summary>
    [GeneratedRegex(@"^[A-Za-z0-9.\-]{1,255}\z", RegexOptions.None, 250)]
    private static partial Regex TenantPattern();
    /// <summary>Azure resource group names: letters, digits and _ . - ( ) (last character not a dot).</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_().\-]{1,90}\z", RegexOptions.None, 250)]
    private static partial Regex ResourceGroupPattern();
    /// <summary>Service Bus namespace names: 6 to 50 characters, start with a letter, end with a letter or digit.</summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9\-]{4,48}[A-Za-z0-9]\z", RegexOptions.None, 250)]
    private static partial Regex NamespacePattern();
    /// <summary>Virtual machine names: letters, digits, . _ -.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.\-]{0,63}\z", RegexOptions.None, 250)]
    private static partial Regex VmNamePattern();

    public string Type => "azure";

    /// <summary>The four modes, in the order the settings page offers them.</summary>
    public static readonly string[] Modes = [VmMode, BudgetMode, QueueMode, InsightsMode];

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Azure resource problem",
        "Email when an Azure virtual machine stops, spending passes a budget, a Service Bus queue has " +
        "dead-lettered messages, or Application Insights shows a spike of exceptions.",
        DefaultCheckSeconds: 600, MinCheckSeconds: 120,
        Fields:
        [
            new WatchField("TenantId", "Tenant ID", "Text",
                Hint: "Directory (tenant) ID of the app registration, or your tenant's domain name."),
            new WatchField("ClientId", "Application (client) ID", "Text"),
            new WatchField("ClientSecret", "Client secret", "Password",
                Hint: "Stored encrypted on this PC and never shown again."),
            new WatchField("SubscriptionId", "Subscription ID", "Text",
                Hint: "The GUID of the Azure subscription."),
            new WatchField("Mode", "Email me when", "Choice", VmMode, Modes.ToList()),
            new WatchField("ResourceGroup", "Resource group", "Text",
                Hint: "Virtual machines: leave empty for the whole subscription. Service Bus: required."),
            new WatchField("VmNames", "Only these virtual machines (optional)", "MultiLine",
                Hint: "One name per line. Empty means every virtual machine (in the resource group, if you gave one). A name that doesn't exist is reported."),
            new WatchField("IgnoreVms", "Never tell me about these virtual machines", "MultiLine",
                Hint: "One name per line, for machines that are switched off on purpose."),
            new WatchField("BudgetPercent", "Budget used (%)", "Number", Default: "90", Min: 1, Max: 1000,
                Hint: "Spending budgets: email when a budget has used this percent."),
            new WatchField("Namespace", "Service Bus namespace", "Text",
                Hint: "Service Bus queues: the namespace name (not the full address)."),
            new WatchField("DeadLetterThreshold", "Dead-lettered messages (at least)", "Number", Default: "1", Min: 1, Max: 1000000),
            new WatchField("AppId", "Application Insights application ID", "Text",
                Hint: "Application Insights exceptions: the GUID shown under API Access."),
            new WatchField("ExceptionThreshold", "Exceptions (at least)", "Number", Default: "20", Min: 1, Max: 10000000),
            new WatchField("ExceptionWindowMinutes", "...within (minutes)", "Number", Default: "15", Min: 1, Max: 1440),
            new WatchField("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", Default: "2", Min: 1, Max: 100,
                Hint: "A machine that is restarting is briefly 'not running'; 2 or more avoids a false alarm."),
            new WatchField("IncludeNames", "Include resource names in the email", "Bool", "true",
                Hint: "Names of virtual machines, budgets and queues leave this PC through the SOLMEVIO email relay. " +
                          "Off: the email gives only how many."),
        ],
        Notice: "In Microsoft Entra register an app and create a client secret, then give it read-only roles: " +
                  "Reader on the subscription (virtual machines, Service Bus), Cost Management Reader on the " +
                  "subscription (budgets), and API access to the Application Insights resource (exceptions). " +
                  "Service Bus is read through Azure Resource Manager, so 'Azure Service Bus Data Receiver' is NOT needed. " +
                  "Service Bus topic subscriptions are not checked, only queues. Nothing in Azure is changed.");

    public string Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // The tenant pattern accepts both a GUID and a domain name, since both use only letters,
        // digits, '.' and '-'.
        if (!Matches(TenantPattern(), s.Str("TenantId")))
            return "Tenant ID can only contain letters, digits, '.' and '-'.";
        if (!Guid.TryParse(s.Str("ClientId"), out _)) return "Application (client) ID must be a GUID.";
        if (!Guid.TryParse(s.Str("SubscriptionId"), out _)) return "Subscription ID must be a GUID.";
        int mode = s.ChoiceIndex("Mode", Modes);
        if (mode < 0) return "Choose when to be emailed.";
        string resourceGroup = s.Str("ResourceGroup");
        // An empty resource group is allowed here because the virtual machine mode then covers the
        // whole subscription; the queue mode requires one further down.
        if (resourceGroup.Length > 0 && (!Matches(ResourceGroupPattern(), resourceGroup) || resourceGroup.EndsWith('.')))
            return "Resource group can only contain letters, digits and . _ - ( ).";
        // Modes[mode] is safe only because a negative index has already returned; the switch keys
        // on the stored strings, so renaming a mode constant breaks existing configs.
        switch (Modes[mode])
        {
            case VmMode:
                // Both the include list and the ignore list obey the same limit of 100 names and
                // the same name pattern.
                foreach (string key in new[] { "VmNames", "IgnoreVms" })
                {
                    var names = ParseNames(s.Str(key));
                    // The limit counts names after trimming, dropping empty lines and removing
                    // case-insensitive duplicates, so 101 lines with one repeated name pass.
                    if (names.Count > MaxVmNames) return $"Up to {MaxVmNames} virtual machine names.";
                    if (names.Any(n => !Matches(VmNamePattern(), n)))
                        return "Virtual machine names can only contain letters, digits and . _ - (one per line).";
                }
                // Budget mode has no extra checks: its percentage is a Number field with its own
                // range.
                break;
            case QueueMode:
                if (resourceGroup.Length == 0) return "Enter the resource group of the Service Bus namespace.";
                // The namespace pattern needs 6 to 50 characters: one leading letter, 4 to 48
                // middle characters and a final letter or digit.
                if (!Matches(NamespacePattern(), s.Str("Namespace")))
                    return "Enter the Service Bus namespace name (6 to 50 letters, digits and '-', starting with a letter).";
                break;
            case InsightsMode:
                if (!Guid.TryParse(s.Str("AppId"), out _)) return "The Application Insights application ID must be a GUID.";
                break;
        }
        return null;
    }

    /// <summary>Parses the multiline settings into the bare resource names, in the order written, one each.</summary>
    public static List<string> ParseNames(string text) =>
        text.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>A timeout while matching returns false rather than escaping as an exception (ReDoS guard).</summary>
    private static bool Matches(Regex pattern, string text)
    {
        // Each pattern has a 250 ms timeout; a timeout counts as no match, so the setting is
        // refused instead of throwing.
        try { return pattern.IsMatch(text); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new AzureRuntime(config);
}
