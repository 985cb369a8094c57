using System.Globalization;
using System.Net;
using System.Text;

namespace NotifyMeWhen.Watches;

/// <summary>One variable read from a device.</summary>
/// <param name="Oid">The full OID, dotted, e.g. 1.3.6.1.2.1.2.2.1.16.1</param>
/// <param name="Number">Set for the numeric kinds; null otherwise.</param>
/// <param name="Text">What the device sent, as a string.</param>
public sealed record SnmpValue(string Oid, SnmpKind Kind, decimal? Number, string Text);

/// <summary>The answer to one GET.</summary>
public sealed record SnmpResponse(int ErrorStatus, int ErrorIndex, List<SnmpValue> Values);

/// <summary>Raised when a packet is not one of the shapes this accepts.</summary>
public sealed class SnmpFormatException(string message) : Exception(message);

/// <summary>
/// A small SNMP v2c GET encoder and decoder: build a datagram here, send it,
/// read the answer here.
///
/// Deliberately the part of SNMP that is easy to get right on the wire: GET and
/// its answer, SNMPv2c (not v3), a community string, definite-length encoding.
/// GET NEXT / BULK walks are out for now. The probe reads an explicit
/// list of OIDs the operator supplied.
/// </summary>
public static partial class SnmpCodec
{
    public const int MaxVarbinds = 10;
    /// <summary>
    /// Upper bound on a packet the decoder accepts, the largest UDP payload size.
    /// </summary>
    public const int MaxPacket = 65535;

    /// <summary>
    /// Also caps how many bytes of a binary string are shown as hex.
    /// </summary>
    private const int MaxArcs = 64;

    // BER universal tags the decoder needs to know by name.
    private const byte TagInteger        = 0x02;
    private const byte TagOctetString    = 0x04;
    private const byte TagNull           = 0x05;
    private const byte TagOid            = 0x06;
    private const byte TagSequence       = 0x30;

    // Application types and context-specific exception values a v2c reply carries.
    private const byte TagIpAddress      = 0x40;
    private const byte TagCounter32      = 0x41;
    private const byte TagGauge32        = 0x42;
    private const byte TagTimeTicks      = 0x43;
    private const byte TagOpaque         = 0x44;
    private const byte TagCounter64      = 0x46;
    private const byte TagNoSuchObject   = 0x80;
    private const byte TagNoSuchInstance = 0x81;
    private const byte TagEndOfMibView   = 0x82;

    private const byte TagGetRequest     = 0xA0;
    private const byte TagGetResponse    = 0xA2;

    // -- Encoding (the request) ------------------------------------------

    /// <summary>Joins a sub-identifier list into the dotted form.</summary>
    public static string FormatOid(IEnumerable<uint> arcs) => string.Join('.', arcs);

    /// <summary>
    /// Reads a dotted OID under 1.3.6.1 (a leading dot is allowed), at most MaxArcs numbers. Null
    /// when it reads, otherwise what is wrong with it; arcs is set only on the null path.
    /// </summary>
    public static string? TryParseOid(string text, out uint[] arcs)
    {
        arcs = Array.Empty<uint>();
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.StartsWith('.')) trimmed = trimmed[1..];
        var parts = trimmed.Split('.');
        if (parts.Length > MaxArcs) return $"has more than {MaxArcs} numbers.";
        var parsed = new uint[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out parsed[i]))
                return "must be numbers separated by dots, like 1.3.6.1.2.1.1.3.0.";
        }
        if (parsed.Length < 5 || parsed[0] != 1 || parsed[1] != 3 || parsed[2] != 6 || parsed[3] != 1)
            return "must start with 1.3.6.1 and go on below it.";
        arcs = parsed;
        return null;
    }

    /// <summary>
    /// Definite-length BER form. Below 128 the length is one byte; otherwise 0x81 or 0x82 says how
    /// many length bytes follow. Lengths are never over 65535 here, so two bytes suffice.
    /// </summary>
    private static void WriteLength(List<byte> o, int length)
    {
        if (length < 0x80)
        {
            o.Add((byte)length);
        }
        else if (length < 0x100)
        {
            o.Add(0x81);
            o.Add((byte)length);
        }
        else
        {
            o.Add(0x82);
            o.Add((byte)(length >> 8));
            o.Add((byte)length);
        }
    }

    private static void WriteTlv(List<byte> o, byte tag, IReadOnlyCollection<byte> value)
    {
        o.Add(tag);
        WriteLength(o, value.Count);
        o.AddRange(value);
    }

    /// <summary>
    /// Examples: 0 gives 00, 127 gives 7F, 128 gives 00 80 (a pad keeps it positive), -1 gives FF,
    /// -129 gives FF 7F.
    /// </summary>
    private static byte[] EncodeInteger(long value)
    {
        // Minimal two's complement, keeping the sign bit of the leading byte,
        // which is all DER requires of an INTEGER.
        var octets = new List<byte>();
        do
        {
            octets.Insert(0, (byte)(value & 0xFF));
            value >>= 8;
            // Stop once what remains is just a sign extension already right there.
            if ((value == 0 && (octets[0] & 0x80) == 0) || (value == -1 && (octets[0] & 0x80) != 0))
            {
                break;
            }
        } while (true);

        return octets.ToArray();
    }

    private static byte[] EncodeOid(uint[] arcs)
    {
        // The first two arcs share one byte as first*40+second; for 1.3 that is 43 (0x2B). Callers
        // must pass at least two arcs.
        var o = new List<byte> { (byte)(arcs[0] * 40 + arcs[1]) };

        foreach (var arc in arcs.Skip(2))
        {
            // Base-128, most significant seven bits first, high bit set on all
            // but the last group.
            var groups = new Stack<byte>();
            var value = arc;
            groups.Push((byte)(value & 0x7F));
            while ((value >>= 7) > 0)
            {
                groups.Push((byte)(0x80 | (value & 0x7F)));
            }

            o.AddRange(groups);
        }

        return o.ToArray();
    }

    /// <summary>
    /// A GETREQUEST for the given OIDs: version 1 (v2c), that community, that
    /// request id. Every value is NULL, per the specification.
    /// </summary>
    public static byte[] BuildGetRequest(int requestId, string community, IReadOnlyList<string> oids)
    {
        // At least one OID, and no more than the decoder will accept back in a reply.
        if (oids.Count == 0 || oids.Count > MaxVarbinds)
        {
            throw new ArgumentOutOfRangeException(nameof(oids));
        }

        var variables = new List<byte>();
        foreach (var oid in oids)
        {
            // A non-null result from TryParseOid means rejection; arcs is only used on the null
            // path.
            if (TryParseOid(oid, out var arcs) is not null)
            {
                throw new ArgumentException("Not an OID under 1.3.6.1.", nameof(oids));
            }

            var binding = new List<byte>();
            WriteTlv(binding, TagOid, EncodeOid(arcs));
            WriteTlv(binding, TagNull, Array.Empty<byte>());
            // Each binding is its own SEQUENCE of OID and NULL, appended to the shared list of
            // bindings.
            WriteTlv(variables, TagSequence, binding);
        }

        var pdu = new List<byte>();
        WriteTlv(pdu, TagInteger, EncodeInteger(requestId));
        WriteTlv(pdu, TagInteger, EncodeInteger(0)); // error-status
        WriteTlv(pdu, TagInteger, EncodeInteger(0)); // error-index
        WriteTlv(pdu, TagSequence, variables);

        var message = new List<byte>();
        // The version field holds 1 for v2c (0 would be v1).
        WriteTlv(message, TagInteger, EncodeInteger(1)); // version-2c's code
        WriteTlv(message, TagOctetString, Encoding.UTF8.GetBytes(community));
        WriteTlv(message, TagGetRequest, pdu);

        var packet = new List<byte>();
        WriteTlv(packet, TagSequence, message);
        return packet.ToArray();
    }

    // -- Decoding (the answer) -------------------------------------------

    private readonly record struct Tlv(byte Tag, int Start, int Length);

    private sealed class Reader(byte[] data, int pos, int end)
    {
        public bool AtEnd => pos >= end;

        public Tlv Next()
        {
            // Every TLV needs at least a tag byte and a length byte.
            if (pos + 2 > end)
            {
                throw new SnmpFormatException("Cut short.");
            }

            var tag = data[pos];
            // Low five bits all set would mean a multi-byte tag number, which this reader does not
            // parse.
            if ((tag & 0x1F) == 0x1F)
            {
                throw new SnmpFormatException("Unsupported tag."); // high tag numbers are not used here
            }

            var first = data[pos + 1];
            var start = pos + 2;
            int length;
            if (first < 0x80)
            {
                length = first;
            }
            else
            {
                var count = first & 0x7F;
                // Zero length bytes is the indefinite form, which is rejected. At most three bytes
                // keeps the length inside an int.
                if (count == 0 || count > 3 || start + count > end)
                {
                    throw new SnmpFormatException("Bad length.");
                }

                length = 0;
                for (var i = 0; i < count; i++)
                {
                    length = (length << 8) | data[start + i];
                }
                start += count;
            }

            // A length must fit in what remains of the enclosing value, so Inside readers never
            // run past their parent.
            if (length < 0 || length > end - start)
            {
                throw new SnmpFormatException("A length runs past the end.");
            }

            // Moves past the whole value, so the caller either skips it or reads it with Inside.
            pos = start + length;
            return new Tlv(tag, start, length);
        }

        /// <summary>Reads one value and checks its tag.</summary>
        public Tlv Expect(byte tag)
        {
            var tlv = Next();
            if (tlv.Tag != tag)
            {
                throw new SnmpFormatException($"Expected type 0x{tag:X2}, got 0x{tlv.Tag:X2}.");
            }

            return tlv;
        }

        /// <summary>A reader over one value's contents.</summary>
        public Reader Inside(Tlv t) => new(data, t.Start, t.Start + t.Length);
    }

    private static long ReadSigned(byte[] d, Tlv t)
    {
        // More than eight bytes would not fit a long.
        if (t.Length is < 1 or > 8)
        {
            throw new SnmpFormatException("Bad integer size.");
        }

        // Starts from all ones when the top bit is set, so shifting in the bytes sign-extends.
        // Example: FF 7F gives -129.
        long value = (sbyte)d[t.Start] < 0 ? -1 : 0;
        for (var i = 0; i < t.Length; i++)
        {
            value = (value << 8) | d[t.Start + i];
        }

        return value;
    }

    /// <summary>
    /// maxBytes allows one byte beyond the value's width for the leading zero pad that BER adds
    /// when the top bit is set.
    /// </summary>
    private static ulong ReadUnsigned(byte[] d, Tlv t, int maxBytes)
    {
        if (t.Length < 1 || t.Length > maxBytes)
        {
            throw new SnmpFormatException("Bad integer size.");
        }

        // A leading zero octet is sign padding, which an unsigned number has no use for.
        if (t.Length > 8 && d[t.Start] != 0)
        {
            throw new SnmpFormatException("Number too big.");
        }

        ulong value = 0;
        for (var i = 0; i < t.Length; i++)
        {
            value = (value << 8) | d[t.Start + i];
        }

        return value;
    }

    private static string DecodeOid(byte[] d, Tlv t)
    {
        if (t.Length < 1)
        {
            throw new SnmpFormatException("Empty OID.");
        }

        var arcs = new List<uint>();
        ulong value = 0;
        var arcBytes = 0;
        for (var i = 0; i < t.Length; i++)
        {
            var b = d[t.Start + i];
            value = (value << 7) | (uint)(b & 0x7F);
            // Five base-128 groups hold 35 bits; the value check caps each arc at 32 bits.
            if (++arcBytes > 5 || value > uint.MaxValue)
            {
                throw new SnmpFormatException("OID number too big.");
            }

            if ((b & 0x80) == 0)
            {
                // Only the first number carries two arcs; the rest are added as read.
                if (arcs.Count == 0)
                {
                    // The first number holds the first two sub-identifiers combined,
                    // since the second is always 0-39.
                    var v = (uint)value;
                    switch (v)
                    {
                        case < 40:
                            arcs.Add(0);
                            arcs.Add(v);
                            break;
                        case < 80:
                            arcs.Add(1);
                            arcs.Add(v - 40);
                            break;
                        // With first arc 2 the second may go past 39, so everything from 80 upward
                        // belongs to it.
                        default:
                            arcs.Add(2);
                            arcs.Add(v - 80);
                            break;
                    }
                }
                else
                {
                    arcs.Add((uint)value);
                }

                // The limit is checked after each arc, so one OID never makes more than 129 arcs.
                if (arcs.Count > 128)
                {
                    throw new SnmpFormatException("OID too long.");
                }

                value = 0;
                arcBytes = 0;
            }
        }

        // A last byte with the high bit still set means the number continues past the end of the
        // value.
        if (arcBytes != 0)
        {
            throw new SnmpFormatException("OID ends in the middle of a number.");
        }

        return FormatOid(arcs);
    }

    // A device's first question is usually what it is. Keep ASCII as text, show the rest as hex.
    private static string Printable(byte[] d, Tlv t)
    {
        var span = d.AsSpan(t.Start, t.Length);
        // Printable ASCII only, 32 to 126. Longer text is cut to 200 characters and marked with
        // "...".
        var ascii = span.ToArray().All(b => b is >= 32 and <= 126);
        if (ascii)
        {
            return span.Length > 200 ? Encoding.ASCII.GetString(span[..200]) + "..." : Encoding.ASCII.GetString(span);
        }

        // Binary is shown as lowercase hex of at most 64 bytes, for example 0x0a1b....
        var hex = Convert.ToHexString(span.Length <= MaxArcs ? span : span[..MaxArcs]).ToLowerInvariant();
        return "0x" + hex + (span.Length > MaxArcs ? "..." : string.Empty);
    }

    private static SnmpValue DecodeValue(byte[] d, string oid, Tlv t)
    {
        switch (t.Tag)
        {
            case TagInteger:
                {
                    var v = ReadSigned(d, t);
                    return new SnmpValue(oid, SnmpKind.Integer, v, v.ToString(CultureInfo.InvariantCulture));
                }

            case TagCounter32:
            case TagGauge32:
            case TagTimeTicks:
                {
                    var v = ReadUnsigned(d, t, 5); // 5 covers a 0x00 pad on a 4-byte value
                    // Five bytes may still hold a value above 32 bits when the first byte is
                    // nonzero, so the size is checked again.
                    if (v > uint.MaxValue)
                    {
                        throw new SnmpFormatException("Number too big.");
                    }

                    return new SnmpValue(oid, t.Tag == TagCounter32 ? SnmpKind.Counter32
                        : t.Tag == TagGauge32 ? SnmpKind.Gauge32
                        : SnmpKind.TimeTicks, v, v.ToString(CultureInfo.InvariantCulture));
                }

            case TagCounter64:
                {
                    var v = ReadUnsigned(d, t, 9); // 9 covers a 0x00 pad on an 8-byte value
                    // A ninth byte is allowed only when it is a zero pad, so the value fits a
                    // ulong.
                    return new SnmpValue(oid, SnmpKind.Counter64, v, v.ToString(CultureInfo.InvariantCulture));
                }

            case TagOctetString:
                return new SnmpValue(oid, SnmpKind.OctetString, null, Printable(d, t));

            case TagOid:
                return new SnmpValue(oid, SnmpKind.ObjectId, null, DecodeOid(d, t));

            case TagIpAddress:
                if (t.Length != 4)
                {
                    throw new SnmpFormatException("Bad address size.");
                }

                return new SnmpValue(oid, SnmpKind.IpAddress, null,
                    new IPAddress(d.AsSpan(t.Start, 4)).ToString());

            case TagOpaque:
                return new SnmpValue(oid, SnmpKind.Opaque, null, Printable(d, t));

            case TagNull:
                if (t.Length != 0)
                {
                    throw new SnmpFormatException("Bad null.");
                }

                return new SnmpValue(oid, SnmpKind.Null, null, string.Empty);

            // v2c returns these per binding instead of failing the whole request; they carry no
            // contents.
            case TagNoSuchObject:
            case TagNoSuchInstance:
            case TagEndOfMibView:
                if (t.Length != 0)
                {
                    throw new SnmpFormatException("Bad exception value.");
                }

                return new SnmpValue(oid, SnmpKind.Missing, null,
                    t.Tag == TagNoSuchObject ? "no such object"
                    : t.Tag == TagNoSuchInstance ? "no such instance"
                    : "end of MIB view");

            default:
                throw new SnmpFormatException($"Unsupported value type 0x{t.Tag:X2}.");
        }
    }

    /// <summary>
    /// Reads a GetResponse, or returns null for a packet that is not one.
    /// </summary>
    /// <returns>
    /// null when the packet is the wrong kind or the wrong community, which a
    /// caller can safely ignore as it can mix real replies with noise.
    /// </returns>
    /// <exception cref="SnmpFormatException">When the packet is malformed.</exception>
    public static SnmpResponse? ParseResponse(byte[] packet, int expectedRequestId, string expectedCommunity)
    {
        // An empty packet or one over 65535 bytes is malformed rather than noise, so it throws.
        if (packet.Length is 0 or > MaxPacket)
        {
            throw new SnmpFormatException("Bad size.");
        }

        var outer = new Reader(packet, 0, packet.Length);
        var message = outer.Inside(outer.Expect(TagSequence));

        if (ReadSigned(packet, message.Expect(TagInteger)) != 1)
        {
            throw new SnmpFormatException("Not SNMP v2c.");
        }

        var community = message.Expect(TagOctetString);
        // Compared as raw bytes against the UTF-8 form used when building the request.
        if (!packet.AsSpan(community.Start, community.Length).SequenceEqual(Encoding.UTF8.GetBytes(expectedCommunity)))
        {
            return null; // a reply for another community
        }

        var pduTlv = message.Next();
        if (pduTlv.Tag != TagGetResponse)
        {
            return null; // a report or a trap, or the asker's own datagram echoed back
        }

        var pdu = message.Inside(pduTlv);
        // An answer to an older or other request is dropped, so a late reply is not taken for the
        // current one.
        if (ReadSigned(packet, pdu.Expect(TagInteger)) != expectedRequestId)
        {
            return null;
        }

        var errorStatus = ReadSigned(packet, pdu.Expect(TagInteger));
        var errorIndex = ReadSigned(packet, pdu.Expect(TagInteger));
        // Values are kept to 0-255 before being narrowed to int.
        if (errorStatus is < 0 or > 255 || errorIndex is < 0 or > 255)
        {
            throw new SnmpFormatException("Bad error status.");
        }

        var bindings = pdu.Inside(pdu.Expect(TagSequence));
        var values = new List<SnmpValue>();
        while (!bindings.AtEnd)
        {
            // Caps the values at MaxVarbinds, the limit BuildGetRequest puts on requests.
            if (values.Count >= MaxVarbinds)
            {
                throw new SnmpFormatException("Too many values.");
            }

            var binding = bindings.Inside(bindings.Expect(TagSequence));
            var oid = DecodeOid(packet, binding.Expect(TagOid));
            // Each binding is read as an OID and then its value; anything after those two in the
            // binding is not read.
            values.Add(DecodeValue(packet, oid, binding.Next()));
        }

        return new SnmpResponse((int)errorStatus, (int)errorIndex, values);
    }
}
