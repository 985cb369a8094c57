  /*
   * Looks up DNS TXT records by sending a hand-built query either to one given server or to each
   * of the machine's resolvers in turn. QueryAsync builds one query with a random ID and sends it
   * over UDP with a 3-second limit. If the reply is truncated, it resends the query over TCP with
   * a 5-second limit, then hands the reply to Parse, which checks the ID and collects the TXT
   * strings. Socket errors, I/O errors and per-server timeouts move on to the next server, while
   * cancellation by the caller propagates. Bad names and malformed replies surface as
   * WatchCheckException.
   */
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Net;
  using System.Net.NetworkInformation;
  using System.Net.Sockets;
  using System.Security.Cryptography;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  
  namespace NotifyMeWhen.Watches;
  
  #region DNS TXT client
  
  // A raw DNS TXT lookup straight to a resolver over UDP/53 (TCP/53 when the reply is truncated).
  public static class DnsTxtClient
  {
    public static async Task<IReadOnlyList<string>> QueryAsync(string name, IPAddress? server, CancellationToken ct)
    {
      // An explicit server is the only one tried; otherwise every resolver gathered by
      // SystemResolvers is tried in order.
      IReadOnlyList<IPAddress> servers = server == null ? SystemResolvers() : new[] { server };
      if (servers.Count == 0)
        throw new WatchCheckException("This PC has no DNS server configured.");
      // One ID serves every server tried, and Parse rejects any reply whose first two bytes differ
      // from it.
      ushort id = (ushort)RandomNumberGenerator.GetInt32(0, 65536);
      byte[] query = BuildQuery(name, id);
      Exception? last = null;
      foreach (IPAddress dns in servers)
      {
        try
        {
          byte[] reply = await UdpAsync(dns, query, ct);
          // Bit 0x02 of the third header byte is the TC (truncated) flag, so the same query is
          // resent over TCP, whose two-byte length prefix carries replies too big for the UDP one.
          if (reply.Length > 3 && (reply[2] & 0x02) != 0)
            reply = await TcpAsync(dns, query, ct);
          return Parse(reply, id);
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException or System.IO.IOException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
          // Only transport failures and timeouts reach here; a WatchCheckException from Parse,
          // such as a server error code, ends the loop at once, so later servers are not asked.
          last = ex;
        }
      }
      // Only the last server's error is reported.
      throw new WatchCheckException("No DNS server answered (" + (last?.Message ?? "no reply") + ").");
    }
    
    /// <summary>
    /// Takes DNS addresses from interfaces that are up and not loopback, drops IPv6 link-local and
    /// site-local ones, and removes duplicates reported by several adapters.
    /// </summary>
    private static IReadOnlyList<IPAddress> SystemResolvers()
      => NetworkInterface.GetAllNetworkInterfaces()
           .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
           .SelectMany(n => n.GetIPProperties().DnsAddresses)
           .Where(a => a.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork or System.Net.Sockets.AddressFamily.InterNetworkV6
                       && !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal)
           .Distinct().ToList();
    
    internal static byte[] BuildQuery(string name, ushort id)
    {
      // The length limit is checked without the trailing dot, so "example.com." and "example.com"
      // build identical queries.
      if (name.TrimEnd('.').Length == 0 || name.TrimEnd('.').Length > 253)
        throw new WatchCheckException($"'{WatchText.Clip(name, 40)}' isn't a valid DNS name (too long or empty).");
      var packet = new List<byte>
      {
        (byte)(id >> 8), (byte)id,
        1, 0,                       // recursion desired
        0, 1,                       // one question
        0, 0, 0, 0, 0, 0,           // no answers, authority or additional records
      };
      // Each label goes out as a length byte followed by its bytes, so "a.bc" becomes 1 'a' 2 'b'
      // 'c' and then the closing zero. An empty label, as in "a..b", is rejected.
      foreach (string label in name.TrimEnd('.').Split('.'))
      {
        byte[] bytes = Encoding.ASCII.GetBytes(label);
        if (bytes.Length == 0 || bytes.Length > 63)
          throw new WatchCheckException($"'{name}' isn't a valid DNS name.");
        packet.Add((byte)bytes.Length);
        packet.AddRange(bytes);
      }
      packet.Add(0);
      packet.AddRange([0, 16, 0, 1]);   // TYPE TXT, CLASS IN
      return packet.ToArray();
    }
    
    private static async Task<byte[]> UdpAsync(IPAddress server, byte[] query, CancellationToken ct)
    {
      using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // The linked source adds a timeout; the catch below tells this timeout from caller
      // cancellation by checking ct.
      cts.CancelAfter(TimeSpan.FromSeconds(3));
      using var udp = new UdpClient(server.AddressFamily);
      await udp.Client.ConnectAsync(server, 53, cts.Token);
      await udp.SendAsync(query, cts.Token);
      try
      {
        // Only the first datagram is taken; whether it answers this query is decided by the ID
        // check in Parse.
        UdpReceiveResult result = await udp.ReceiveAsync(cts.Token);
        return result.Buffer;
      }
      catch (OperationCanceledException) when (!ct.IsCancellationRequested)
      {
        throw new TimeoutException($"{server} didn't answer.");
      }
    }
    
    private static async Task<byte[]> TcpAsync(IPAddress server, byte[] query, CancellationToken ct)
    {
      using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      cts.CancelAfter(TimeSpan.FromSeconds(5));
      using var tcp = new TcpClient(server.AddressFamily);
      try
      {
        await tcp.ConnectAsync(server, 53, cts.Token);
        NetworkStream stream = tcp.GetStream();
        // DNS over TCP prefixes each message with its length as two big-endian bytes, so a 29-byte
        // query is preceded by 0x00 0x1D.
        await stream.WriteAsync(new[] { (byte)(query.Length >> 8), (byte)query.Length }, cts.Token);
        await stream.WriteAsync(query, cts.Token);
        byte[] lengthBytes = new byte[2];
        await stream.ReadExactlyAsync(lengthBytes, cts.Token);
        int length = (lengthBytes[0] << 8) | lengthBytes[1];
        // A length below the 12-byte header is refused before the reply buffer is allocated.
        if (length is < 12 or > 65535)
          throw new SocketException(10041);
        byte[] reply = new byte[length];
        await stream.ReadExactlyAsync(reply, cts.Token);
        return reply;
      }
      catch (OperationCanceledException) when (!ct.IsCancellationRequested)
      {
        throw new TimeoutException($"{server} didn't answer.");
      }
      catch (System.IO.EndOfStreamException)
      {
        // A stream that ends early becomes a SocketException, so QueryAsync's filter treats it as
        // a network failure and tries the next server.
        throw new SocketException(10054);
      }
    }
    
    // The strings of every TXT answer. A NODATA answer (name exists, type doesn't) and an
    // NXDOMAIN answer both yield an empty list.
    public static IReadOnlyList<string> Parse(byte[] reply, ushort expectedId)
    {
      if (reply.Length < 12 || ((reply[0] << 8) | reply[1]) != expectedId)
        throw new WatchCheckException("A DNS server sent an answer that doesn't match the question.");
      // RCODE is the low four bits of the fourth header byte.
      int rcode = reply[3] & 0x0F;
      if (rcode == 3)
        return Array.Empty<string>();      // NXDOMAIN
      if (rcode != 0)
        throw new WatchCheckException($"The DNS server reported an error (code {rcode}).");
      int qdcount = (reply[4] << 8) | reply[5];
      int ancount = (reply[6] << 8) | reply[7];
      int pos     = 12;
      // The question section echoed back is skipped; each entry is a name followed by four fixed
      // bytes.
      for (int i = 0; i < qdcount; i++)
      {
        pos  = SkipName(reply, pos);
        pos += 4;                          // QTYPE + QCLASS
      }
      var strings = new List<string>();
      // No more than 100 answers are read, and an answer too short to hold its 10-byte fixed part
      // ends the loop, keeping the strings found so far.
      for (int i = 0; i < ancount && i < 100; i++)
      {
        pos = SkipName(reply, pos);
        if (pos + 10 > reply.Length)
          break;
        // The fixed part is TYPE(2) CLASS(2) TTL(4) RDLENGTH(2); only the type and the data length
        // are read.
        ushort type   = (ushort)((reply[pos] << 8) | reply[pos + 1]);
        ushort rdLen  = (ushort)((reply[pos + 8] << 8) | reply[pos + 9]);
        pos += 10;
        if (pos + rdLen > reply.Length)
          throw new WatchCheckException("A DNS server sent a damaged answer.");
        if (type == 16)                    // TXT: one or more <len byte><string> pieces
        {
          var text = new StringBuilder();
          // The pieces are joined with no separator, so the pieces "v=spf1 " and "-all" yield
          // "v=spf1 -all".
          for (int j = pos; j < pos + rdLen; )
          {
            byte len = reply[j++];
            if (j + len > pos + rdLen)
              throw new WatchCheckException("A DNS server sent a damaged answer.");
            text.Append(Encoding.UTF8.GetString(reply, j, len));
            j += len;
          }
          strings.Add(text.ToString());
        }
        pos += rdLen;                      // RRSIG and friends are simply skipped
      }
      return strings;
    }
    
    /// <summary>
    /// Returns the position just past a name. A compression pointer (top two bits set) ends the
    /// name after two bytes and is not followed, since only the end position is needed. The guard
    /// bounds the walk at 130 labels.
    /// </summary>
    private static int SkipName(byte[] data, int pos)
    {
      for (int guard = 0; guard < 130; guard++)
      {
        if (pos >= data.Length)
          throw new WatchCheckException("A DNS server sent a damaged answer.");
        byte b = data[pos];
        if (b == 0)
          return pos + 1;
        if ((b & 0xC0) == 0xC0)
          return pos + 2;
        pos += 1 + b;
      }
      throw new WatchCheckException("A DNS server sent a damaged answer.");
    }
  }

  #endregion
