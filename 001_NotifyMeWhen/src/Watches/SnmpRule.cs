using System.Globalization;

namespace NotifyMeWhen.Watches;

/// <summary>
/// One line of the watch's Oids: an object to read and the condition on its value.
///
/// The line, one OID per line:
///
///     1.3.6.1.2.1.2.2.1.8.3 != 1 Uplink port 3
///
/// <c>changed</c> takes no value: it alerts when the value read differs from the one from the run before.
///
/// A value with a space in it is written in "quotes". <c>&lt;</c> <c>&gt;</c> <c>&lt;=</c> <c>&gt;=</c> need a number to compare with.
/// </summary>
public sealed record SnmpRule(string Oid, SnmpOp Op, string Operand, string Label)
{
    /// <summary>The most lines a watch may have.</summary>
    public const int MaxRules = 20;

    /// <summary>
    /// Case doesn't matter, so CHANGED and Changed are read as changed too.
    /// </summary>
    private static readonly Dictionary<string, SnmpOp> Ops = new(StringComparer.OrdinalIgnoreCase)
    {
        ["="] = SnmpOp.Eq, ["!="] = SnmpOp.Ne, ["<"] = SnmpOp.Lt, [">"] = SnmpOp.Gt,
        ["<="] = SnmpOp.Le, [">="] = SnmpOp.Ge, ["changed"] = SnmpOp.Changed
    };

    /// <summary>The operator as written: = != &lt; &gt; &lt;= &gt;= changed.</summary>
    public string OpText => Op switch
    {
        SnmpOp.Eq => "=", SnmpOp.Ne => "!=", SnmpOp.Lt => "<", SnmpOp.Gt => ">",
        SnmpOp.Le => "<=", SnmpOp.Ge => ">=", _ => "changed"
    };

    /// <summary>What identifies the rule; a watch holds no two rules with the same key.</summary>
    public string Key => Op == SnmpOp.Changed ? $"{Oid} changed" : $"{Oid} {OpText} {Operand}";

    /// <summary>The name to show for this reading (the label, or the OID when it has none).</summary>
    public string Name => Label.Length > 0 ? Label : Oid;

    /// <summary>The text as a number, when it reads as one (such as -0.50).</summary>
    public static bool TryNumber(string text, out decimal number) =>
        decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number);

    /// <summary>The line, taken apart: null when it reads, otherwise what is wrong with it.</summary>
    public static string? TryParse(string line, out SnmpRule? rule)
    {
        rule = null;
        var text = line.Trim();

        // The first space or tab ends the OID; a line with nothing after the OID is rejected here.
        var space = text.IndexOfAny([' ', '\t']);
        if (space < 0)
        {
            return "write it as: OID  operator  value  label (for example 1.3.6.1.2.1.2.2.1.8.3 != 1 Uplink port 3).";
        }
        var oidText = text[..space];
        string? problem;
        if ((problem = SnmpCodec.TryParseOid(oidText, out var oid)) is not null)
        {
            return "the OID " + problem;
        }

        var rest = text[space..].TrimStart();
        var opEnd = rest.IndexOfAny([' ', '\t']);
        // Operator and value must be separated by space: "x>5" or "x >5" don't read as an
        // operator.
        var opText = opEnd < 0 ? rest : rest[..opEnd];
        if (!Ops.TryGetValue(opText, out var op))
        {
            return "the operator must be one of =  !=  <  >  <=  >=  changed.";
        }

        // For changed, whatever follows the operator is all label, even a word that looks like a
        // value.
        rest = opEnd < 0 ? string.Empty : rest[opEnd..].TrimStart();
        var operand = string.Empty;
        if (op != SnmpOp.Changed)
        {
            if (rest.StartsWith('"'))
            {
                // No escape for a quote inside a quoted value: the next quote always closes it.
                var close = rest.IndexOf('"', 1);
                if (close < 0)
                {
                    return "a quoted value needs a closing quote.";
                }
                operand = rest[1..close];
                // Text right after the closing quote, spaced or not, becomes the start of the
                // label.
                rest = rest[(close + 1)..].TrimStart();
            }
            else
            {
                var valueEnd = rest.IndexOfAny([' ', '\t']);
                operand = valueEnd < 0 ? rest : rest[..valueEnd];
                rest = valueEnd < 0 ? string.Empty : rest[valueEnd..].TrimStart();
            }
            // An empty pair of quotes counts as missing too, so no rule compares with an empty
            // value.
            if (operand.Length == 0 || operand.Length > 100)
            {
                return "the value to compare with is missing (or longer than 100 characters).";
            }
            // = and != take any text, numbers or not; only the order comparisons need a number.
            if (op is SnmpOp.Lt or SnmpOp.Gt or SnmpOp.Le or SnmpOp.Ge && !TryNumber(operand, out _))
            {
                return "< > <= >= need a number to compare with.";
            }
        }

        var label = rest;
        if (label.Length > 60)
        {
            return "the label is longer than 60 characters.";
        }
        // Stored in formatted form, so the same OID written two ways gives the same Key and counts
        // as a duplicate.
        rule = new SnmpRule(SnmpCodec.FormatOid(oid), op, operand, label);
        return null;
    }
}
