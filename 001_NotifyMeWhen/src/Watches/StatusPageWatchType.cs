/*
 * Defines the vendor status page or feed watch. It describes the form fields (what to watch, the
 * address, and whether to email on resolution), checks the chosen source and the address, and
 * creates the runtime that does the polling.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    public sealed class StatusPageWatchType : IWatchType
    {
        public const string SourceStatuspage = "A status page (Statuspage.io, e.g. githubstatus.com)";
        public const string SourceFeed = "An RSS or Atom feed";
        /// <summary>
        /// Used both as the form's choice list and by Validate to check the stored Source value.
        /// </summary>
        public static readonly string[] Sources = [SourceStatuspage, SourceFeed];

        public string Type => "statuspage";

        public WatchTypeInfo GetInfo() => new(
            Type, "Vendor status page or feed",
            "Email when a vendor's status page reports an incident (and when it is resolved), or when a feed publishes a new entry.",
            DefaultCheckSeconds: 300, MinCheckSeconds: 60,
            Fields:
            [
                new WatchField("Source", "Watch", "Choice", SourceStatuspage, Choices: Sources.ToList()),
                new WatchField("Url", "Address", "Text", "",
                    Hint: "A status page: https://www.githubstatus.com  (the address you open in a browser). A feed: the full address of the RSS or Atom file.",
                    Required: true),
                new WatchField("NotifyResolved", "Email me when an incident is resolved", "Bool", "true", Hint: "Status pages only.")
            ],
            Notice: "Reads only the public page; incident titles come from the vendor and are included in the email. Incidents already open (or entries " +
                   "already in the feed) when the watch starts are not reported.");

        public string? Validate(WatchConfig config)
        {
            var s = new WatchSettings(config);
            // A negative index means the stored value matches no entry in Sources.
            if (s.ChoiceIndex("Source", Sources) < 0) return "Choose what to watch.";
            return Uri.TryCreate(s.Str("Url", ""), UriKind.Absolute, out var u) && u.Scheme is "http" or "https"
                ? (string.IsNullOrEmpty(u.UserInfo) ? null : "Don't put a user name or password in the address.")
                : "Enter a full web address starting with http:// or https://.";
        }

        public IWatchRuntime CreateRuntime(WatchConfig config) => new StatusPageRuntime(config, null);
    }
}
