/*
 * Resolves one name and record type against a DNS server and returns the matching records as text.
 * QueryAsync picks the server (the given one, else FirstSystemResolver) and builds the packet with
 * BuildQuery. It tries UdpAsync up to twice and switches to TcpAsync when the reply's truncation
 * bit is set, then hands the bytes to Parse. Parse checks the header and question, then walks the
 * answer section, using ReadName for every name and Decode for each kept record's data. One random
 * id travels from QueryAsync into UdpAsync, which drops replies with other ids, and into Parse,
 * which rejects a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NotifyMeWhen.Watches;

/// <summary>A small read-only DNS client: one question over UDP (two tries), the same
/// question over TCP when the UDP answer comes back truncated, and a parser that treats
/// every length and pointer in the reply as untrusted.</summary>
public static class DnsRecordClient
{
  /// <summary>Most records kept from one answer.</summary>
  public const int MaxRecords = 100;

  /// <summary>Most answer records looked at in one reply.</summary>
  private const int MaxScannedAnswers = 256;

  /// <summary>Most compression pointers followed while reading one name.</summary>
  private const int MaxPointerJumps = 16;

  /// <summary>Asks the given DNS server (or the PC's own) for the records of one name.</summary>
  public static async Task<DnsAnswer> QueryAsync(string name, DnsRecordType type, IPAddress server, CancellationToken ct)
  {
    var dns = server ?? FirstSystemResolver() ?? throw new WatchCheckException("This PC has no DNS server configured.");
    // A fresh random id per query; the TCP retry resends the same packet, so Parse matches a TCP
    // reply against the same id.
    var id = (ushort)RandomNumberGenerator.GetInt32(0, 65536);
    var query = BuildQuery(name, type, id);
    byte[] reply = null;
    // The loop ends after the first non-null reply or after two tries; socket, timeout and IO
    // failures are swallowed so the second try runs, while a cancellation from ct propagates.
    for (var attempt = 0; attempt < 2 && reply == null; attempt++)
    {
      try
      {
        reply = await UdpAsync(dns, query, id, ct);
      }
      catch (Exception ex) when (ex is SocketException or TimeoutException or IOException)
      {
      }
    }
    if (reply == null)
    {
      throw new WatchCheckException($"The DNS server {dns} didn't answer.");
    }
    // Bit value 2 of byte 2 is the TC (truncated) flag; for example 0x83 sets it, and the whole
    // question is resent over TCP. A TCP failure here throws instead of falling back to the
    // partial UDP reply.
    if (reply.Length > 3 && (reply[2] & 2) != 0)
    {
      try
      {
        reply = await TcpAsync(dns, query, ct);
      }
      catch (Exception ex) when (ex is SocketException or TimeoutException or IOException)
      {
        throw new WatchCheckException($"The DNS server {dns} didn't finish its answer.");
      }
    }
    return Parse(reply, id, name, type);
  }

  /// <summary>The first DNS server of an active adapter, preferring one that has a gateway.</summary>
  public static IPAddress FirstSystemResolver()
  {
    // The first adapter with a usable resolver, kept in case no adapter has a real gateway.
    IPAddress fallback = null;
    try
    {
      foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (adapter.OperationalStatus != OperationalStatus.Up)
        {
          continue;
        }
        if (adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
        {
          continue;
        }
        var properties = adapter.GetIPProperties();
        // Only IPv4 servers and IPv6 servers that are neither link-local nor site-local qualify.
        var resolver = properties.DnsAddresses.FirstOrDefault(a =>
            a.AddressFamily == AddressFamily.InterNetwork
            || (a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal));
        if (resolver == null)
        {
          continue;
        }
        fallback ??= resolver;
        if (properties.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)))
        {
          return resolver;
        }
      }
    }
    catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
    {
    }
    // Null when no adapter qualified or the adapter list couldn't be read; QueryAsync then throws.
    return fallback;
  }

  /// <summary>Builds a recursive query for one name and record type, class IN.</summary>
  public static byte[] BuildQuery(string name, DnsRecordType type, ushort id)
  {
    // A trailing dot is dropped so no empty label is written before the closing zero byte; the
    // name must pass NetInput.CheckHost before any byte is built.
    var host = name.TrimEnd('.');
    if (NetInput.CheckHost(host, false, out _) != null)
    {
      throw new WatchCheckException("'" + WatchText.Clip(name, 40) + "' isn't a valid DNS name.");
    }
    // The 12-byte header: the id big-endian, flags 0x01 0x00 (recursion desired), one question,
    // and zero answer, authority and additional counts.
    var bytes = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
    foreach (var label in host.Split('.', StringSplitOptions.None))
    {
      var labelBytes = Encoding.ASCII.GetBytes(label);
      bytes.Add((byte)labelBytes.Length);
      bytes.AddRange(labelBytes);
    }
    bytes.Add(0);
    // QTYPE big-endian from the enum value, then QCLASS 1 (IN).
    bytes.Add((byte)((ushort)type >> 8));
    bytes.Add((byte)(ushort)type);
    bytes.AddRange(new byte[] { 0, 1 });
    return bytes.ToArray();
  }

  private static async Task<byte[]> UdpAsync(IPAddress server, byte[] query, ushort id, CancellationToken ct)
  {
    // The linked source keeps the caller's token working and adds a 3-second limit covering the
    // connect, the send and every receive together.
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    cts.CancelAfter(TimeSpan.FromSeconds(3));
    using var udp = new UdpClient(server.AddressFamily);
    // Connecting the UDP socket fixes the peer, so datagrams from other addresses aren't received.
    await udp.Client.ConnectAsync(server, 53, cts.Token);
    await udp.SendAsync(query, cts.Token);
    try
    {
      byte[] buffer;
      // Datagrams shorter than 2 bytes or carrying another id are discarded, and the wait
      // continues until the deadline.
      do
      {
        var result = await udp.ReceiveAsync(cts.Token);
        buffer = result.Buffer;
      }
      while (buffer.Length < 2 || (buffer[0] << 8 | buffer[1]) != id);
      return buffer;
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      // Only the internal deadline becomes a TimeoutException, which QueryAsync catches so it can
      // retry; a cancellation from ct passes through unchanged.
      throw new TimeoutException($"{server} didn't answer.");
    }
  }

  private static async Task<byte[]> TcpAsync(IPAddress server, byte[] query, CancellationToken ct)
  {
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // TCP gets a 5-second budget for the whole exchange.
    cts.CancelAfter(TimeSpan.FromSeconds(5));
    using var tcp = new TcpClient(server.AddressFamily);
    try
    {
      await tcp.ConnectAsync(server, 53, cts.Token);
      var stream = tcp.GetStream();
      // DNS over TCP prefixes each message with its length as two big-endian bytes.
      await stream.WriteAsync(new byte[] { (byte)(query.Length >> 8), (byte)query.Length }, cts.Token);
      await stream.WriteAsync(query, cts.Token);
      var lengthBytes = new byte[2];
      await stream.ReadExactlyAsync(lengthBytes, cts.Token);
      var length = lengthBytes[0] << 8 | lengthBytes[1];
      // A reply shorter than the 12-byte header is refused before allocating; the length can be at
      // most 65535.
      if (length < 12)
      {
        throw new SocketException((int)SocketError.ProtocolType);
      }
      var reply = new byte[length];
      await stream.ReadExactlyAsync(reply, cts.Token);
      return reply;
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      throw new TimeoutException($"{server} didn't answer.");
    }
    catch (EndOfStreamException)
    {
      // A connection closed mid-message is reported as a SocketException, which QueryAsync's
      // filter turns into a WatchCheckException.
      throw new SocketException((int)SocketError.ConnectionReset);
    }
  }

  private static WatchCheckException Damaged() => new("A DNS server sent a damaged answer.");

  /// <summary>Reads a reply: checks it answers the question, then collects the matching
  /// records of class IN as text.</summary>
  public static DnsAnswer Parse(byte[] reply, ushort expectedId, string expectedName, DnsRecordType type)
  {
    if (reply.Length < 12 || (reply[0] << 8 | reply[1]) != expectedId)
    {
      throw new WatchCheckException("A DNS server sent an answer that doesn't match the question.");
    }
    // Bit 128 of byte 2 is QR (this is a response); bits 3 to 6 hold the opcode, which must be 0
    // (standard query).
    if ((reply[2] & 128) == 0 || (reply[2] >> 3 & 15) != 0)
    {
      throw new WatchCheckException("A DNS server sent something that isn't an answer.");
    }
    var rcode = reply[3] & 15;
    // Rcode 3 (the name doesn't exist) is a normal result with no records, not an error.
    if (rcode == 3)
    {
      return new DnsAnswer(DnsStatus.NameError, Array.Empty<string>());
    }
    if (rcode != 0)
    {
      throw new WatchCheckException($"The DNS server reported an error (code {rcode}).");
    }
    var questions = reply[4] << 8 | reply[5];
    var answers = reply[6] << 8 | reply[7];
    if (questions != 1)
    {
      throw new WatchCheckException("A DNS server sent an answer that doesn't match the question.");
    }
    var pos = 12;
    // ReadName reports the position after the name, so pos then points at QTYPE and QCLASS.
    var questionName = ReadName(reply, pos, out pos);
    if (pos + 4 > reply.Length)
    {
      throw Damaged();
    }
    // The echoed question must equal the asked name, ignoring case and a trailing dot, and must
    // carry the same type; QCLASS isn't compared.
    if (!string.Equals(questionName, expectedName.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)
        || (reply[pos] << 8 | reply[pos + 1]) != (ushort)type)
    {
      throw new WatchCheckException("A DNS server sent an answer that doesn't match the question.");
    }
    pos += 4;
    var records = new List<string>();
    // Scanning stops after 256 records even if the header claims more; the authority and
    // additional sections are never read.
    for (var i = 0; i < answers && i < MaxScannedAnswers; i++)
    {
      // The owner name is read only to skip past it; records are kept by type and class alone,
      // whatever name they belong to.
      ReadName(reply, pos, out pos);
      if (pos + 10 > reply.Length)
      {
        throw Damaged();
      }
      // The fixed part after the name is type (2 bytes), class (2), TTL (4, ignored) and data
      // length (2).
      var recordType = reply[pos] << 8 | reply[pos + 1];
      var recordClass = reply[pos + 2] << 8 | reply[pos + 3];
      var dataLength = reply[pos + 8] << 8 | reply[pos + 9];
      pos += 10;
      var end = pos + dataLength;
      if (end > reply.Length)
      {
        throw Damaged();
      }
      // Other types and classes are skipped by jumping to end. At most 100 records are kept, but
      // scanning goes on, so a malformed later record still fails the whole reply.
      if (recordType == (ushort)type && recordClass == 1 && records.Count < MaxRecords)
      {
        records.Add(Decode(reply, pos, end, type));
      }
      pos = end;
    }
    return new DnsAnswer(DnsStatus.Found, records);
  }

  /// <summary>
  /// Turns one record's data into text. Each branch checks that what it reads stays inside
  /// start..end, and names inside the data may use compression pointers into the rest of the reply.
  /// </summary>
  private static string Decode(byte[] data, int start, int end, DnsRecordType type)
  {
    switch (type)
    {
      case DnsRecordType.A:
        if (end - start != 4)
        {
          throw Damaged();
        }
        return new IPAddress(data.AsSpan(start, 4)).ToString();
      case DnsRecordType.NS:
      case DnsRecordType.CNAME:
      {
        var target = ReadName(data, start, out var next);
        // ReadName can read past end; a next beyond end means the name overran the record.
        if (next > end)
        {
          throw Damaged();
        }
        return target.ToLowerInvariant();
      }
      case DnsRecordType.MX:
      {
        // Two preference bytes plus at least the one-byte root name.
        if (end - start < 3)
        {
          throw Damaged();
        }
        var preference = data[start] << 8 | data[start + 1];
        var exchange = ReadName(data, start + 2, out var next);
        if (next > end)
        {
          throw Damaged();
        }
        // For example, preference 10 and mx1.contoso.com give "10 mx1.contoso.com".
        return $"{preference} {exchange.ToLowerInvariant()}";
      }
      case DnsRecordType.SOA:
      {
        var primary = ReadName(data, start, out var next);
        var mailbox = ReadName(data, next, out next);
        // After the two names come five 32-bit big-endian numbers, which are joined with spaces
        // after the names.
        if (next + 20 > end)
        {
          throw Damaged();
        }
        var numbers = new uint[5];
        for (var n = 0; n < 5; n++)
        {
          numbers[n] = (uint)data[next + 4 * n] << 24 | (uint)data[next + 4 * n + 1] << 16
              | (uint)data[next + 4 * n + 2] << 8 | data[next + 4 * n + 3];
        }
        return $"{primary.ToLowerInvariant()} {mailbox.ToLowerInvariant()} {string.Join(' ', numbers)}";
      }
      case DnsRecordType.TXT:
      {
        var text = new StringBuilder();
        var pos = start;
        // TXT data is a run of length-prefixed strings joined without separators; control
        // characters then become spaces so the text stays on one line.
        while (pos < end)
        {
          var length = data[pos++];
          if (pos + length > end)
          {
            throw Damaged();
          }
          text.Append(Encoding.UTF8.GetString(data, pos, length));
          pos += length;
        }
        return new string(text.ToString().Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray());
      }
      case DnsRecordType.AAAA:
        if (end - start != 16)
        {
          throw Damaged();
        }
        return new IPAddress(data.AsSpan(start, 16)).ToString();
      default:
        // Types outside the handled set count as a damaged answer.
        throw Damaged();
    }
  }

  /// <summary>Reads a (possibly compressed) name. Pointers may only point backwards and
  /// are capped; unusual bytes come out as \DDD escapes.</summary>
  internal static string ReadName(byte[] data, int pos, out int next)
  {
    var name = new StringBuilder();
    // next stays -1 until the end of the name at its starting place is known: the byte after the
    // closing zero, or the byte after the first pointer.
    next = -1;
    var at = pos;
    var jumps = 0;
    var total = 0;
    while (true)
    {
      if (at < 0 || at >= data.Length)
      {
        throw Damaged();
      }
      var length = data[at];
      if (length == 0)
      {
        if (next < 0)
        {
          next = at + 1;
        }
        return name.ToString();
      }
      // Top two bits set means a 14-bit compression pointer; for example 0xC0 0x0C points to
      // offset 12, the question name.
      if ((length & 192) == 192)
      {
        if (at + 1 >= data.Length)
        {
          throw Damaged();
        }
        var target = (length & 63) << 8 | data[at + 1];
        if (next < 0)
        {
          next = at + 2;
        }
        // A pointer must lead to an earlier offset and at most 16 are followed, so a pointer loop
        // can't run forever.
        if (target >= at || ++jumps > MaxPointerJumps)
        {
          throw Damaged();
        }
        at = target;
        continue;
      }
      // The bit patterns 01 and 10 are reserved label kinds and are refused.
      if ((length & 192) != 0)
      {
        throw Damaged();
      }
      if (at + 1 + length > data.Length)
      {
        throw Damaged();
      }
      // Label bytes plus their length bytes are summed across jumps and capped at 255.
      total += length + 1;
      if (total > 255)
      {
        throw Damaged();
      }
      if (name.Length > 0)
      {
        name.Append('.');
      }
      for (var i = 0; i < length; i++)
      {
        var b = data[at + 1 + i];
        // Printable ASCII other than dot and backslash is kept as is; any other byte becomes \DDD,
        // so a space (32) gives \032.
        if (b > 32 && b < 127 && b != '.' && b != '\\')
        {
          name.Append((char)b);
        }
        else
        {
          name.Append('\\').Append(b.ToString("000", CultureInfo.InvariantCulture));
        }
      }
      at += 1 + length;
    }
  }
}
