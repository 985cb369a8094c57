using System.Text.RegularExpressions;

namespace NotifyMeWhen.Ssms
{
    /// <summary>One open SSMS Database Engine query window and the connection behind it.</summary>
    /// <param name="Title">The raw window title.</param>
    /// <param name="FileName">The displayed file name (without the trailing asterisk).</param>
    /// <param name="Server">The connected server instance.</param>
    /// <param name="Database">The selected database; empty when none is shown.</param>
    /// <param name="Login">The connection's login, e.g. DOMAIN\user or sa.</param>
    /// <param name="Spid">The connection's session id.</param>
    /// <param name="IsModified">The title ends with an asterisk, i.e. the window has unsaved changes.</param>
    /// <param name="IsSelected">Whether the window was selected when it was found.</param>
    /// <param name="ProcessId">The id of the owning SSMS process.</param>
    public sealed record SsmsQueryWindow(
        string Title,
        string FileName,
        string Server,
        string Database,
        string Login,
        int Spid,
        bool IsModified,
        bool IsSelected,
        int ProcessId)
    {
        /// <summary>True for integrated/Windows logins (DOMAIN\user, machine\user, user@domain), false for SQL logins.</summary>
        public bool IsWindowsLogin => Login.Contains('\\') || Login.Contains('@');
    }

    /// <summary>
    /// Parses an SSMS query window title into the file, server, database, login and session,
    /// e.g. <c>query.sql - SERVER.master (DOMAIN\user (57))*</c>; the trailing asterisk marks
    /// unsaved changes.
    /// </summary>
    public static partial class SsmsTitleParser
    {
        /// <summary>Titles longer than this are rejected without matching.</summary>
        private const int MaxTitleLength = 1000;

        /// <summary>
        /// file " - " server[.database] " (" login " (" spid "))" with an optional asterisk.
        /// </summary>
        [GeneratedRegex(@"^(?<file>.*) - (?<target>.+?) \((?<login>.+) \((?<spid>\d+)\)\)(?<mod>\*?)$",
            RegexOptions.None, 250)]
        private static partial Regex TitlePattern();

        /// <summary>Claims a title that matches SSMS's connection format; pure, no automation, never throws.</summary>
        public static bool TryParse(string? title, bool isSelected, int processId, out SsmsQueryWindow? window)
        {
            window = null;
            // The empty-title and length checks run before the regex so long titles are never
            // matched.
            if (string.IsNullOrWhiteSpace(title) || title.Length > MaxTitleLength)
                return false;

            Match match;
            // The 250 ms match timeout turns a pathological title into a plain non-match rather
            // than an exception.
            try { match = TitlePattern().Match(title); }
            catch (RegexMatchTimeoutException) { return false; }
            // int.TryParse guards against digit runs too large for an int.
            if (!match.Success || !int.TryParse(match.Groups["spid"].Value, out var spid))
                return false;

            var target = match.Groups["target"].Value;
            // The last dot divides server from database, so "SRV.dom.master" gives server
            // "SRV.dom" and database "master"; a name with no dot, or one that starts with a dot,
            // is treated as the server alone.
            var dot = target.LastIndexOf('.');
            var server = dot > 0 ? target[..dot] : target;
            var database = dot > 0 ? target[(dot + 1)..] : string.Empty;

            window = new SsmsQueryWindow(title, match.Groups["file"].Value, server, database,
                match.Groups["login"].Value, spid, match.Groups["mod"].Value == "*", isSelected, processId);
            return true;
        }
    }
}
