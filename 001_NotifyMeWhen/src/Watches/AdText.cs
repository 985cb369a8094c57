using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Watches
{
/// <summary>Pure string logic for directory objects: LDAP-injection-safe text, distinguishedName handling,
/// and the adapters' group-list rules. Instance-free and SQL-free, so it is unit-testable.</summary>
public static partial class AdText
{
   /// <summary>Most groups one watch may name. More groups than this fail wholesale: that is a typo, not a watch.</summary>
   public const int MaxGroups = 20;

   /// <summary>Longest accepted group name.</summary>
   public const int MaxGroupNameLength = 100;

   /// <summary>RFC 1123 host name, no scheme, path or credentials — what the manage pages accept.</summary>
   [GeneratedRegex(@"^[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)*\z", RegexOptions.None, 250)]
   private static partial Regex HostPattern();

   /// <summary>True when <paramref name="host"/> is a plain host name: 253 characters max, letters, digits,
   /// hyphens and dot-separated labels of 1–63.</summary>
   public static bool IsHostName(string host)
      {
      // 253 is the limit on the total length of a name. The pattern itself bounds each label to 63
      // characters and rejects a leading or trailing hyphen.
      if (string.IsNullOrEmpty(host) || host.Length > 253)
         {
         return false;
         }

      try
         {
         // The 250 ms timeout bounds the pattern's running time. A timeout counts as "not a host
         // name".
         return HostPattern().IsMatch(host);
         }
      catch (RegexMatchTimeoutException)
         {
         return false;
         }
      }

   /// <summary>Escapes a value inside an LDAP search filter (RFC 4515) so control characters cannot reshape
   /// the filter.</summary>
   public static string EscapeFilter(string value)
      {
      StringBuilder result = new StringBuilder(value.Length + 8);
      foreach (char c in value)
         {
         if (c is '*' or '(' or ')' or '\\' || char.IsControl(c))
            {
            // Only the low byte is written, so \2a for '*'. Control characters above 0xFF would
            // lose their high byte; the listed metacharacters and ASCII controls are exact.
            result.Append('\\').Append(((int)c & 0xFF).ToString("x2", CultureInfo.InvariantCulture));
            }
         else
            {
            result.Append(c);
            }
         }

      return result.ToString();
      }

   /// <summary>True when a (trimmed, non-empty) line can be a group name.</summary>
   public static bool IsGroupName(string name)
      {
      // Rejecting names with surrounding spaces makes callers trim first, so the stored name
      // matches the searched name.
      if (name.Length == 0 || name.Length > MaxGroupNameLength || name != name.Trim())
         {
         return false;
         }

      // Control characters and LDAP filter meta-characters are never part of a group name.
      const string forbidden = "\"/\\[]:;|=,+*?<>()";
      foreach (char c in name)
         {
         if (char.IsControl(c) || forbidden.Contains(c))
            {
            return false;
            }
         }

      return true;
      }

   /// <summary>Splits the manage pages' one-name-per-line box into groups: the defaults used when blank,
   /// duplicates dropped.</summary>
   public static string? ParseGroups(string? raw, IReadOnlyList<string> defaults, out List<string> groups)
      {
      groups = new List<string>();
      HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Splitting on '\n' alone is enough for CRLF input, because the Trim below removes the '\r'.
      foreach (string line in (raw ?? string.Empty).Split('\n'))
         {
         string name = line.Trim();
         if (name.Length == 0)
            {
            continue;
            }

         if (!IsGroupName(name))
            {
            return $"'{WatchText.Clip(name, 40)}' is not a group name: up to {MaxGroupNameLength} characters, none of  * ( ) \\ / \" [ ] : ; | = , + ? < >  and no control characters.";
            }

         // Duplicates are compared ignoring case, and the first spelling is kept. For example,
         // "Admins" followed by "admins" keeps only "Admins".
         if (seen.Add(name))
            {
            groups.Add(name);
            }

         // The count is checked after each addition, so the 21st distinct name fails the whole
         // parse. The groups list then holds only a partial result.
         if (groups.Count > MaxGroups)
            {
            return $"Watch at most {MaxGroups} groups.";
            }
         }

      // Defaults are used only when no line held a name, and they are not validated here.
      if (groups.Count == 0)
         {
         groups.AddRange(defaults);
         }

      // Null means success. Any other return value is the message to show.
      return null;
      }

   /// <summary>The common name of the parent entry <paramref name="dn"/> — the OU a user sits in, the
   /// container a host object sits in. Empty for a top-level RDN.</summary>
   public static string ParentCommonName(string dn)
      {
      for (int i = 0; i < dn.Length; i++)
         {
         // Skipping the escaped character means an escaped comma, as in "CN=Smith\, J,OU=Sales",
         // is not taken as the RDN boundary.
         if (dn[i] == '\\')
            {
            i++;
            }
         else if (dn[i] == ',')
            {
            return CommonName(dn.Substring(i + 1));
            }
         }

      return string.Empty;
      }

   /// <summary>The value of the first RDN of a distinguishedName.
   /// RFC 4514 escapes (<c>\,</c>, <c>\=</c>, <c>\#</c>, escaped space, <c>\XX</c> hex pairs) are decoded; an
   /// empty result falls back to the raw distinguishedName.</summary>
   public static string CommonName(string dn)
      {
      List<byte> bytes = new List<byte>();
      // The attribute type before '=' is dropped whatever it is, so "OU=Sales" gives "Sales".
      // Without any '=', parsing starts at index 0.
      int i = dn.IndexOf('=');
      i = i < 0 ? 0 : i + 1;
      while (i < dn.Length)
         {
         char c = dn[i];
         if (c == ',')
            {
            break;
            }

         if (c == '\\' && i + 1 < dn.Length)
            {
            // A hex pair becomes one raw byte. Collecting bytes lets a sequence like \C3\A9 decode
            // as a single UTF-8 character.
            if (i + 2 < dn.Length && Uri.IsHexDigit(dn[i + 1]) && Uri.IsHexDigit(dn[i + 2]))
               {
               bytes.Add(Convert.ToByte(dn.Substring(i + 1, 2), 16));
               i += 3;
               continue;
               }

            i++;
            c = dn[i];
            }

         bytes.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
         i++;
         }

      string cn = Encoding.UTF8.GetString(bytes.ToArray()).Trim();
      // If the value decodes to empty or only whitespace, the whole input is returned unchanged
      // instead of "".
      return cn.Length > 0 ? cn : dn;
      }
}
}
