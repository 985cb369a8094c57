using NotifyMeWhen.Monitoring;
using System.Net.NetworkInformation;

namespace NotifyMeWhen.Watches
{
    /// <summary>One adapter's state. A record so comparing two
    /// cycles is the same comparison everywhere.</summary>
    public sealed record AdapterReading(string Id, string Name, bool Up, long SpeedMbps, long ErrorPackets);

    /// <summary>A network adapter that has dropped link, lost speed,
    /// or is starting to log errors.
    ///
    /// All three are hardware trouble that nothing else reports: a
    /// dead link just shows an app timing out somewhere across the
    /// building, a cable that has come down to 10 Mb/s is still
    /// "up", and a port that is collecting errors will eventually
    /// drop the link - which is the first of the three.</summary>
    public sealed class NetworkAdapterWatchType : IWatchType
    {
        /// <summary>
        /// This string identifies the watch type, so saved watches that use it depend on it staying
        /// the same.
        /// </summary>
        public string Type => "adapter";

        public WatchTypeInfo GetInfo() => new(
            Type,
            "Network adapter trouble",
            "Email when a network adapter goes down, drops to a lower speed than it had (a bad cable or port), or starts logging errors.",
            DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds, DefaultTimeoutSeconds: 10,
            Fields: new()
            {
                new("Adapter", "Only adapters whose name contains (optional)", "Text",
                    Hint: "Empty means every physical Ethernet and Wi-Fi adapter. Virtual and tunnel adapters are always ignored."),
                new("CheckLink", "Link goes down", "Bool", Default: "true",
                    Hint: "Only for an adapter that was up before."),
                new("CheckSpeed", "Speed drops below what it was", "Bool", Default: "true"),
                new("CheckErrors", "Packet errors", "Bool", Default: "true"),
                new("ErrorCount", "...at least this many errors", "Number", Default: "50", Min: 1, Max: 100000000),
                new("ErrorMinutes", "...within (minutes)", "Number", Default: "10", Min: 1, Max: 1440),
                SqlWatchFields.Details("adapter names", defaultOn: true)
            },
            Notice: "An adapter that has never been up since the watch started doesn't alert for being down. A laptop being unplugged from its dock does.");

        public string? Validate(WatchConfig config) => null;

        public IWatchRuntime CreateRuntime(WatchConfig config) => new NetworkAdapterRuntime(config);
    }
}
