// Stand-in for the two static helpers of the maker's licence core (SOLMEVIO.Tools.AppLicenseCore)
// that the desktop app's licence screen calls. It checks input and cleans text; it grants nothing.
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace SOLMEVIO.Tools
{
    public static class AppLicenseCore
    {
        public static bool IsValidEmail(string? email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            try { return new MailAddress(email!.Trim()).Address == email.Trim(); }
            catch (FormatException) { return false; }
        }

        /// <summary>A refusal's raw body as one readable line (markup and runs of spaces removed).</summary>
        public static string CleanError(string? text)
        {
            var plain = Regex.Replace(Regex.Replace(text ?? "", "<[^>]*>", " "), @"\s+", " ").Trim();
            if (plain.Length == 0) return "The request was refused.";
            return plain.Length > 300 ? plain.Substring(0, 300) + "..." : plain;
        }
    }
}
