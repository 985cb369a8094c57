using NotifyMeWhen.Monitoring;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watch one or more names (say www.example.com) in DNS and raise an alert the moment their records change: the name
/// starts pointing somewhere new.
///
/// Why we don't call Dns.GetHostEntry: it cannot ask for a type other than address, so "a new IPv6 entry appeared" and
/// "the MX changed" would both be invisible.
///
/// Lookups go through DnsRecordClient. The watch never throws on a lookup failure: that degrades to "Couldn't look up".
/// A resolver setting that is not a valid address is ignored and the default resolver is used.
/// </summary>
public sealed class DnsRecordRuntime : IWatchRuntime
{
  /// <summary>
  /// Key under which this watch's remembered records are kept in the watch state; changing it drops
  /// what every existing watch remembers.
  /// </summary>
  private const string StateKey = "dnsrecord";

  //At most five lookups run at once, so a long list of names doesn't flood the resolver.
  private const int Concurrency = 5;

  /// <summary>
  /// Record text longer than this is clipped before it is stored, so the saved state stays small
  /// for long TXT records.
  /// </summary>
  private const int StoredTextLength = 500;

  private readonly List<string> _names;
  private readonly DnsRecordType _type;
  private readonly System.Net.IPAddress _resolver;
  private readonly bool _soaSerial;
  private readonly bool _values;

  //A test replaces the lookup; this is how we test.
  private readonly Func<string, DnsRecordType, System.Net.IPAddress, CancellationToken, Task<DnsAnswer>> _query;

  public DnsRecordRuntime(WatchConfig config, Func<string, DnsRecordType, System.Net.IPAddress, CancellationToken, Task<DnsAnswer>>? query = null)
  {
    var settings = new WatchSettings(config);

    //Distinct by name (case-insensitively, first one wins) and at most twenty. Lines that are not hostnames are dropped.
    _names = NetInput.Lines(settings.Str("Names"))
                     .Where(n => NetInput.CheckHost(n, allowIp: false, out _) == null)
                     .Select(n => n.TrimEnd('.')).Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();
    // A type that parses but is not in the offered list falls back to A, the same as an unreadable
    // setting.
    _type = Enum.TryParse<DnsRecordType>(settings.Str("RecordType", "A"), out var parsed) && DnsRecordWatchType.RecordTypes.Contains(parsed.ToString()) ? parsed : DnsRecordType.A;
    // A resolver that fails the host check becomes null here.
    _resolver = NetInput.CheckHost(settings.Str("Resolver"), allowIp: true, out var parsedResolver) == null ? parsedResolver : null;
    _soaSerial = settings.Bool("SoaSerial", true);
    _values = settings.Bool("IncludeValues", true);
    _query = query ?? DnsRecordClient.QueryAsync;
  }

  //Anything here that changes what an apparent change means changes this, so switching the check discards what was
  //remembered instead of raising an alert for a change that is really the check changing.
  private string Signature => $"{_type}|{_soaSerial}";

  /// <summary>
  ///   What DNS answered for a name.
  /// </summary>
  private enum Outcome { Answer, Empty, Failed }

  //Sorted and stored as text so a later check compares without asking again.
  private sealed record Lookup(Outcome Outcome, List<DnsStoredRecord> Records, string? Failure);

  /// <summary>
  ///   A lookup that fails is returned as Failed with its message rather than thrown.
  /// </summary>
  private async Task<Lookup> LookUpAsync(string name, CancellationToken ct)
  {
    try
    {
      var answer = await _query(name, _type, _resolver, ct);

      //Each record is kept as a short hash plus its text clipped to StoredTextLength, duplicates dropped, sorted by text.
      var records = answer.Records.Select(r => _type == DnsRecordType.SOA && !_soaSerial ? WithoutSerial(r) : r)
                          .Select(r => new DnsStoredRecord(Hash(r), WatchText.Clip(r, StoredTextLength)))
                          .GroupBy(r => r.Hash).Select(g => g.First()).OrderBy(r => r.Text, StringComparer.Ordinal).ToList();
      return new Lookup(records.Count == 0 ? Outcome.Empty : Outcome.Answer, records, null);
    }
    catch (WatchCheckException ex)
    {
      return new Lookup(Outcome.Failed, new List<DnsStoredRecord>(), ex.Message);
    }
  }

  //The serial is a number that goes up every time anything in the zone changes. Leaving it out watches the server data
  //rather than the bookkeeping.
  private static string WithoutSerial(string soa)
  {
    var fields = soa.Split(' ');
    // Only a seven-field SOA has its third field, the serial, removed; any other shape is kept
    // whole, so an odd answer is compared in full.
    return fields.Length == 7 ? string.Join(' ', fields.Take(2).Concat(fields.Skip(3))) : soa;
  }

  //A short hash of the record text is the comparison key.
  private static string Hash(string text)
  {
    // Sixteen hex characters, the first 8 bytes of SHA-256, are enough to tell records apart while
    // keeping the stored state short.
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
  }

  //A short fingerprint of a set of records, for alerts that leave the values out.
  private static string Fingerprint(IEnumerable<DnsStoredRecord> records)
  {
    // Hashes are sorted before joining, so the same set gives the same eight-character fingerprint
    // whatever order the records came in.
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', records.Select(r => r.Hash).Order(StringComparer.Ordinal)))))[..8];
  }

  public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
  {
    if (_names.Count == 0) return WatchCheckResult.Error("No valid DNS name is set.");

    //Each lookup writes its own index; Task.WhenAll waits for all of them.
    var lookups = new Lookup[_names.Count];
    using var gate = new SemaphoreSlim(Concurrency);
    await Task.WhenAll(_names.Select(async (name, i) =>
    {
      // Waiting takes the token, so a cancelled check stops queued lookups before they start.
      await gate.WaitAsync(ct);
      try { lookups[i] = await LookUpAsync(name, ct); } finally { gate.Release(); }
    }));

    // State saved under a different signature loads as empty, so every name is baselined again
    // instead of alerting.
    var previous = Load(ctx.State.Get(StateKey), Signature);
    var kept = new Dictionary<string, DnsStoredName>(StringComparer.OrdinalIgnoreCase);
    var changes = new List<WatchEvent>();
    var unavailable = new List<string>();
    var baselined = 0;

    for (var i = 0; i < _names.Count; i++)
    {
      var name = _names[i];
      var lookup = lookups[i];

      if (lookup.Outcome == Outcome.Failed)
      {
        // When there is no old answer the name is left out of the new state, so its next good
        // lookup is a first sight and is not reported.
        unavailable.Add($"{name} ({lookup.Failure})"); //keep the old answer, so one failed lookup is not a change
        if (previous.TryGetValue(name, out var old)) kept[name] = old;
        continue;
      }

      if (!previous.TryGetValue(name, out var stored))
      {
        kept[name] = new DnsStoredName(lookup.Records, 0); baselined++; continue; //first sight: baseline, never an alert
      }

      //An empty answer where there were records must be seen twice in a row before it is reported as gone.
      if (lookup.Outcome == Outcome.Empty && stored.Records.Count > 0)
      {
        // Missing counts empty answers in a row: the first empty sets it to 1 and keeps the old
        // records; the second reports the change and resets it to 0.
        if (stored.Missing + 1 < 2) kept[name] = stored with { Missing = stored.Missing + 1 };
        else { changes.Add(Change(ctx, name, stored.Records, lookup.Records)); kept[name] = new DnsStoredName(lookup.Records, 0); }
        continue;
      }

      // Comparison is by hash set, so order and repeated records never count as a change.
      if (!SameSet(stored.Records, lookup.Records)) changes.Add(Change(ctx, name, stored.Records, lookup.Records));
      kept[name] = new DnsStoredName(lookup.Records, 0);
    }

    // A test run reads the state but never writes it, so trying a watch does not move its
    // baseline.
    if (!ctx.IsTest) ctx.State.Set(StateKey, JsonSerializer.Serialize(new Memory(Signature, kept)));

    var answered = lookups.Count(l => l.Outcome != Outcome.Failed);
    // Failures turn the result into an error only when nothing changed; a real change still
    // alerts, with the failures counted in the status.
    if (unavailable.Count > 0 && changes.Count == 0) return WatchCheckResult.Error("Couldn't look up " + string.Join(", ", unavailable.Take(5)) + (unavailable.Count > 5 ? $" and {unavailable.Count - 5} more" : "") + ".");

    // The first check of a fresh or reset watch only reports how many records it found.
    var status = baselined == _names.Count
      ? $"Watching. {_names.Count} name(s), {lookups.Sum(l => l.Records.Count)} {_type} record(s) right now (not reported)."
      : $"{answered} of {_names.Count} name(s) answered; {changes.Count} changed";
    if (unavailable.Count > 0) status += $"; couldn't look up {unavailable.Count}";
    return changes.Count > 0 ? WatchCheckResult.Alert(status, changes) : WatchCheckResult.Ok(status);
  }

  private WatchEvent Change(WatchContext ctx, string name, List<DnsStoredRecord> was, List<DnsStoredRecord> now)
  {
    // An empty old set reads as appeared and an empty new set as gone.
    var subject = was.Count == 0 ? $"{_type} record for {name} appeared" : now.Count == 0 ? $"{_type} record for {name} is gone" : $"{_type} record for {name} changed";
    if (_values) return WatchText.Alert(ctx, subject, was.Count > 0 ? "Was: " + string.Join(" | ", was.Select(r => WatchText.Clip(r.Text, 300))) : "", now.Count > 0 ? "Now: " + string.Join(" | ", now.Select(r => WatchText.Clip(r.Text, 300))) : "");
    //Fingerprints rather than values: the values stay out of the email.
    return WatchText.Alert(ctx, subject, $"Was: {was.Count} record(s), fingerprint {(was.Count > 0 ? Fingerprint(was) : "-")}", $"Now: {now.Count} record(s), fingerprint {(now.Count > 0 ? Fingerprint(now) : "-")}", "Turn on 'Include the record values in the email' to see the values.");
  }

  private static bool SameSet(List<DnsStoredRecord> a, List<DnsStoredRecord> b) => a.Select(r => r.Hash).ToHashSet(StringComparer.Ordinal).SetEquals(b.Select(r => r.Hash));

  private static Dictionary<string, DnsStoredName> Load(string? json, string signature)
  {
    var result = new Dictionary<string, DnsStoredName>(StringComparer.OrdinalIgnoreCase);
    if (string.IsNullOrEmpty(json)) return result;
    try
    {
      var memory = JsonSerializer.Deserialize<Memory>(json);
      if (memory?.Names == null || memory.Signature != signature) return result;
      // Entries with no record list are dropped so later comparisons never meet a null list.
      return new Dictionary<string, DnsStoredName>(memory.Names.Where(kv => kv.Value?.Records != null), StringComparer.OrdinalIgnoreCase);
    }
    catch (JsonException) { return result; }
  }

  //The signature ties the remembered records to the settings that produced them.
  private sealed record Memory(string Signature, Dictionary<string, DnsStoredName> Names);
}
