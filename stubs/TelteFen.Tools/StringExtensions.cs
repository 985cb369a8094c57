// Stand-in for the maker's TelteFen.Tools library (not served by any registry): the string and
// StringBuilder extensions the service calls.
using System.Text;

namespace TelteFen.Tools
{
    public static class StringExtensions
    {
        /// <summary>Empties the builder and starts it again with <paramref name="value"/>.</summary>
        public static StringBuilder ClearAppend(this StringBuilder sb, string value) => sb.Clear().Append(value);

        /// <summary>The text made safe inside a single-quoted SQL literal (each ' doubled).</summary>
        public static string ToDBString(this string value) => (value ?? string.Empty).Replace("'", "''");
    }
}
