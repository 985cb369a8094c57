using System;
using System.Collections.Generic;

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    /// <summary>
    /// One network adapter as read from the system: its identity, state, kind, addresses,
    /// gateways, DNS servers and whether it gets its address by DHCP.
    /// </summary>
public sealed record NetAdapterReading(string Id, string Name, int Index, bool Up, bool Wireless, bool Vpn,
		IReadOnlyList<string> Ipv4, IReadOnlyList<string> Ipv6, IReadOnlyList<string> Gateways, IReadOnlyList<string> Dns, bool Dhcp);

    /// <summary>
    /// What the adapters look like, and which one Windows reports as the one carrying the
    /// default route (the main connection), or null when none carries one.
    /// </summary>
public sealed record NetSnapshot(IReadOnlyList<NetAdapterReading> Adapters, int? BestInterfaceIndex);

    /// <summary>
    /// Watches the network settings of this PC: addresses, gateways, DNS servers, the
    /// DHCP/fixed setting and which connection is the main one.
    /// </summary>
public sealed class NetConfigWatchType : IWatchType
{
	public string Type =>
			"netconfig";

	public WatchTypeInfo GetInfo()
	{
		string type			= Type;
		string displayName	= "Network address settings changed";
		string description
				= "Email when this PC's IP address, default gateway, DNS servers or DHCP/fixed setting changes, or when a different connection becomes the main one.";
		// The interval values are in the same unit as the watch's schedule, and the minimum of 30
		// keeps the adapter reading from running too often.
		int defaultInterval	= 300;
		int minimumInterval	= 30;
		List<WatchField>	fields	= new List<WatchField>
				  {
					  new WatchField("OnlyMainConnection", "Only the main (default-route) connection",
							  "Bool", "true", null,
							  "Off watches every physical adapter that is connected."),
					  new WatchField("IgnoreWirelessAndVpn", "Ignore Wi-Fi and VPN connections",
							  "Bool", "false", null,
							  "Switch this on for a laptop that moves between networks."),
					  new WatchField("IncludeDetails", "Include the addresses and adapter names in the email",
							  "Bool", "true", null,
							  "Addresses and adapter names describe your network and leave this PC through the SOLMEVIO email relay. Off: the email only counts what changed.")
				  };
		// The baseline is taken on the first run, so nothing is reported until the settings differ
		// from that first look.
		string? notes
				= "The first look is the baseline and is not reported. A Wi-Fi or VPN connection that drops, or a cable that is unplugged, is covered by the 'Network adapter trouble' watch: this one reports a changed address, gateway or DNS server, not a lost link. Virtual switches, tunnels and temporary IPv6 addresses are ignored.";

		return new WatchTypeInfo(type, displayName, description, defaultInterval, minimumInterval,
				fields, notes);
	}

	/// <summary>
	/// Every setting is a Bool with a default, so there is nothing to reject here.
	/// </summary>
	public string? Validate(WatchConfig config)
	{
		return null;
	}

	public IWatchRuntime CreateRuntime(WatchConfig config)
	{
		return Build(config);
	}

		/// <summary>
		/// Builds the netconfig watch. A caller may pass its own <paramref name="read"/>
		/// instead of reading the real network stack; <c>Read</c> is the default.
		/// </summary>
public static SnapshotRuntime Build(WatchConfig config, Func<NetSnapshot>? read = null)
{
	WatchSettings					settings	= new WatchSettings(config);
	// The defaults here must match the defaults listed in GetInfo, or a watch saved without these
	// fields would behave differently from what the form showed.
	bool							onlyMain	= settings.Bool("OnlyMainConnection", true);
	bool							ignore		= settings.Bool("IgnoreWirelessAndVpn", false);
	bool							details		= settings.Bool("IncludeDetails", true);

	// A caller-supplied reader replaces the real network stack entirely, so the same filtering and
	// diffing can run on fixed snapshots.
	Func<NetSnapshot>				source		= read ?? NetConfigProbe.Read;

	// The probe result is read again on every run, and the switches are applied as each reading is
	// turned into items. The last two options both follow IncludeDetails, so switching it off
	// removes the addresses and adapter names from every part of the email, not only from the
	// report.
	return new SnapshotRuntime(
				() => NetConfigProbe.BuildItems(source(), ignore, onlyMain),
				new SnapshotOptions("network setting", true, true, true, details, details),
				(ctx, diff) => NetConfigProbe.Report(ctx, diff, details));
}
}
}
