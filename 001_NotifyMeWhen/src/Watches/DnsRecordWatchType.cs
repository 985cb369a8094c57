/*
 * Describes the DNS record watch to the app and checks its settings before a runtime is made.
 * GetInfo lists the form fields with their keys, defaults, choices and help text. Validate reads
 * the same keys through WatchSettings and returns the first problem as a message, or null when the
 * settings pass. CreateRuntime passes the config to DnsRecordRuntime with a null second argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>The "DNS record changed" watch: one record type for up to twenty names.</summary>
public sealed class DnsRecordWatchType : IWatchType
{
  /// <summary>Most names in one watch.</summary>
  public const int MaxNames = 20;

  /// <summary>The record types the watch offers, in the order they are drawn.</summary>
  public static readonly List<string> RecordTypes = ["A", "AAAA", "CNAME", "MX", "NS", "TXT", "SOA"];

  /// <inheritdoc />
  public string Type => "dnsrecord";

  /// <inheritdoc />
  public WatchTypeInfo GetInfo() => new(
      Type,
      "DNS record changed",
      "Email when the DNS answer for one or more names changes: a new IP address, a different mail server, an edited TXT record.",
      900,
      60,
      [
          new WatchField("Names", "Names to watch", "MultiLine", "", null,
              "One per line, e.g. www.contoso.com. Up to 20. They all use the record type below.", true, null, null),
          new WatchField("RecordType", "Record type", "Choice", "A", RecordTypes, null, false, null, null),
          new WatchField("Resolver", "DNS server (optional)", "Text", "", null,
              "An IP address such as 1.1.1.1. Empty uses the first DNS server of this PC's active network adapter.", false, null, null),
          new WatchField("SoaSerial", "SOA: a new serial number counts as a change", "Bool", "true", null,
              "Only for SOA records. The serial goes up with every edit of the zone. Turn off to watch the other SOA values only.", false, null, null),
          new WatchField("IncludeValues", "Include the record values in the email", "Bool", "true", null,
              "DNS records are public, but their text leaves this PC through the SOLMEVIO email relay, and TXT records can hold tokens. Off: only the number of records and a short fingerprint are sent.", false, null, null),
      ],
      "Reads DNS only. The first look is the baseline and is not reported (a name added later gets its own baseline). "
      + "Answers are compared ignoring order and TTL. A name that stops answering (or does not exist) is reported only after two checks in a row; "
      + "a lookup that times out is shown as an error, never as a change. Names that hand out a different subset of addresses each time (some CDNs) will report changes often.");

  /// <inheritdoc />
  public string Validate(WatchConfig config)
  {
    var settings = new WatchSettings(config);
    // Names come one per line; the count is checked first, so at most 20 names are examined below.
    var names = NetInput.Lines(settings.Str("Names", ""));
    if (names.Count == 0)
    {
      return "Enter at least one DNS name.";
    }
    if (names.Count > MaxNames)
    {
      return $"Up to {MaxNames} names.";
    }
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var name in names)
    {
      var problem = NetInput.CheckHost(name, false, out _);
      if (problem != null)
      {
        // Only the first failing name is reported, with its CheckHost message appended after the
        // clipped name.
        return "'" + WatchText.Clip(name, 40) + "' " + problem;
      }
      if (!seen.Add(name.TrimEnd('.')))
      {
        return "'" + WatchText.Clip(name, 40) + "' is in the list twice.";
      }
    }
    var recordType = settings.Str("RecordType", "A");
    // The match is ordinal, so the value must be spelled exactly as in RecordTypes; for example
    // "a" is refused.
    if (!RecordTypes.Contains(recordType, StringComparer.Ordinal))
    {
      return "Choose one of the listed record types.";
    }
    var resolver = settings.Str("Resolver", "");
    if (resolver.Length > 0)
    {
      // Empty means the PC's own resolver. A non-empty value must pass CheckHost with true and
      // also yield an address, so a host name that yields none is refused.
      if (NetInput.CheckHost(resolver, true, out var address) != null || address == null)
      {
        return "The DNS server must be an IP address.";
      }
    }
    return null;
  }

  /// <inheritdoc />
  public IWatchRuntime CreateRuntime(WatchConfig config) => new DnsRecordRuntime(config, null);
}
