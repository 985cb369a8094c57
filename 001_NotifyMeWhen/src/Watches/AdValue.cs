/*
 * Converts untyped reader values to trimmed text, an int or a list of strings. Null and DBNull
 * become an empty string, 0 or an empty list.
 */
using System.Globalization;

namespace NotifyMeWhen.Watches
{
/// <summary>Interprets values pulled from untyped DB reader rows.</summary>
public static class AdValue
{
   /// <summary>
   /// A null result from Convert.ToString also gives an empty string.
   /// </summary>
   public static string Text(object? value) => value is null || value is DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

   /// <summary>
   /// Format, cast and overflow failures return 0. For example, "abc" gives 0, and a long of
   /// 3000000000 overflows Int32 and also gives 0.
   /// </summary>
   public static int Int(object? value)
      {
      try
         {
         return value is null || value is DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
         }
      catch (FormatException) { return 0; }
      catch (InvalidCastException) { return 0; }
      catch (OverflowException) { return 0; }
      }

   /// <summary>A scalar; an object ARRAY (the column is multi-valued, e.g. <c>member</c>); or nothing.</summary>
   public static List<string> Strings(object? value)
      {
      List<string> result = new List<string>();
      if (value is null || value is DBNull)
         { }
      else if (value is string s)
         {
         if (s.Length > 0)
            {
            result.Add(s);
            }
         }
      else if (value is System.Collections.IEnumerable many)
         {
         // Each item passes through Text, so items that are null, DBNull or blank after trimming
         // are dropped.
         foreach (object? item in many)
            {
            string text = Text(item);
            if (text.Length > 0)
               {
               result.Add(text);
               }
            }
         }
      else
         {
         string text = Text(value);
         if (text.Length > 0)
            {
            result.Add(text);
            }
         }

      return result;
      }
}
}
