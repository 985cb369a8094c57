// Stand-in for the maker's licence core (its licence-server client; not served by any registry):
// AppLicenseCore, AppLicenseOptions, LicenseStatus and LicenseDetails with the members NotifyMeWhen
// calls. There is no licence server here, so this core ALWAYS refuses: not licensed, no trial,
// activation and import fail with a message. Only a test's own call (SetLicensedForTest, internal,
// visible to the test projects alone) can set it licensed.
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace SOLMEVIO.Tools
{
    public enum LicenseStatus
    {
        NotLicensed,
        Trial,
        Valid,
        Expired,
    }

    public class AppLicenseOptions
    {
        public string ProductKey { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string PurchaseUrl { get; set; } = "";
        public string PrivacyUrl { get; set; } = "";
        public string SupportUrl { get; set; } = "";
        public bool TrialOffered { get; set; }
        public int TrialDays { get; set; }
        public Dictionary<string, string> PinnedKeys { get; set; } = new Dictionary<string, string>();
        public bool RequirePinnedKeys { get; set; }
        public Func<string> LicenseFilePath { get; set; } = () => "";
        public string NotLicensedText { get; set; } = "Not licensed";
        public bool PersistRevalidationStamp { get; set; }
        public TimeSpan RevalidateTimeout { get; set; } = TimeSpan.FromSeconds(30);
    }

    /// <summary>What a valid licence says (the stand-in never holds one).</summary>
    public class LicenseDetails
    {
        public string Application { get; set; } = "";
        public string LicensedTo { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Type { get; set; } = "";
        public DateTimeOffset? Issued { get; set; }
        public DateTimeOffset? Expires { get; set; }
        public string Computer { get; set; } = "";
        public string AppVersion { get; set; } = "";
    }

    public class AppLicenseCore
    {
        /// <summary>Why every licence request fails here.</summary>
        public const string NoServerText = "No licence server is available to this build, so no licence can be granted.";

        private readonly AppLicenseOptions _options;
        private bool _licensedForTest;

        public AppLicenseCore(AppLicenseOptions options) => _options = options ?? new AppLicenseOptions();

        /// <summary>Test seam: only a test's own call sets the core licensed. No production code calls it.</summary>
        internal void SetLicensedForTest(bool licensed) => _licensedForTest = licensed;

        public LicenseStatus Status => _licensedForTest ? LicenseStatus.Valid : LicenseStatus.NotLicensed;
        public bool IsAllowedToRun => Status == LicenseStatus.Valid || Status == LicenseStatus.Trial;
        public bool IsPinRejected => false;
        public bool IsTrialActive => Status == LicenseStatus.Trial;
        public int TrialDaysRemaining => 0;
        public bool CanStartTrial => _options.TrialOffered && !IsAllowedToRun;

        /// <summary>Loads the local licence state; there is no licence file this core accepts.</summary>
        public void Initialize() { }

        public DateTimeOffset? ExpiresUtc() => null;
        public LicenseDetails Details() => null;
        public string ExpiryWarning() => null;
        public string StatusText() => IsAllowedToRun ? _options.DisplayName + " is licensed" : _options.NotLicensedText;

        /// <summary>Nothing to revalidate against: returns false (no new server answer).</summary>
        public Task<bool> RevalidateIfDueAsync() => Task.FromResult(false);

        public Task<(bool ok, string message)> ActivateAsync(string licenseKey, string email)
            => Task.FromResult((false, "Activation failed. " + NoServerText));

        public Task<(bool ok, string message)> ImportLicenseFileAsync(string path)
            => Task.FromResult(File.Exists(path)
                ? (false, "The licence file was not accepted. " + NoServerText)
                : (false, "The licence file was not found: " + path));

        public Task<(bool ok, string message)> StartTrialAsync(string email)
            => Task.FromResult((false, "The free trial could not be started. " + NoServerText));

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email) || email.Trim() != email) return false;
            try { return new MailAddress(email).Address == email && email.IndexOf('.', email.IndexOf('@')) > 0; }
            catch (FormatException) { return false; }
        }

        /// <summary>A raw error answer made fit to show: tags stripped, whitespace collapsed, at most
        /// 300 characters; a generic text when nothing is left.</summary>
        public static string CleanError(string text)
        {
            var clean = Regex.Replace(Regex.Replace(text ?? "", "<[^>]*>", " "), @"\s+", " ").Trim();
            if (clean.Length == 0) return "The request failed.";
            return clean.Length > 300 ? clean.Substring(0, 300) + "..." : clean;
        }
    }
}
