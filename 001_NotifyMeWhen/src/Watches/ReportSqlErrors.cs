using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace NotifyMeWhen.Watches;

/// <summary>Turns a SQL error from a Report's query into a short sentence, with quoted text hidden.</summary>
public static partial class ReportSqlErrors
{
   [GeneratedRegex("'[^']*'", RegexOptions.CultureInvariant, 250)]
   private static partial Regex Quoted();

   public static string Describe(SqlException ex, int timeoutSeconds)
   {
      // -2 is the client's timeout number, which gets its own message naming the configured
      // timeout.
      if (ex.Number != -2)
         return $"SQL Server error {ex.Number}: {Redact(ex.Message)}";
      return $"The query didn't finish within {timeoutSeconds} seconds (the report's query timeout).";
   }

   /// <summary>Clip the message and replace anything in single quotes, which may be data.</summary>
   public static string Redact(string message)
   {
      // Clipping to 300 before matching keeps the regex input small.
      string clipped = WatchText.Clip(message, 300);
      // Every quoted span becomes '...', so "Invalid object name 'dbo.Pay'" turns into "Invalid
      // object name '...'".
      try { return Quoted().Replace(clipped, "'...'"); }
      catch (RegexMatchTimeoutException) { return "(message hidden)"; }
   }
}
