// Stand-in for the maker's update checker (SOLMEVIO.Tools.RatchetUpdateChecker; not served by any
// registry). It reaches no update server: every check answers Error with that said, and "add to
// Ratchet" answers that Ratchet is not installed. The user's choices (skipped version, reminder
// shown/dismissed, update messages off for this application or for all) are kept while it runs.
namespace SOLMEVIO.Tools
{
    public enum UpdateCheckStatus
    {
        NoUpdateFound,
        UpdateAvailable,
        UpdateCheckingOff,
        UnexpectedResponse,
        Error,
    }

    public enum RatchetState
    {
        Unknown,
        Healthy,
        NotInstalled,
        NotFunctional,
        NotRunning,
    }

    public sealed class RatchetUpdateCheckerConfig
    {
        public Guid ProductGuid { get; set; }
        public string AppName { get; set; } = "";
    }

    public sealed record UpdateCheckResult
    {
        public UpdateCheckStatus Status { get; init; }
        public string? Error { get; init; }
        public string LatestVersionText { get; init; } = "";
        public string? ReleaseNotesUrl { get; init; }
        public bool ShowUpdateNotice { get; init; }
        public bool ShowRatchetReminder { get; init; }
        public string RatchetReminder { get; init; } = "";
        public string RatchetAddOffer { get; init; } = "";
        public bool CanAddToRatchet { get; init; }
        public RatchetState RatchetState { get; init; }
        public bool IsManagedByRatchet { get; init; }
        public bool UpdateMessagesOff { get; init; }
    }

    public sealed record RatchetAddResult(RatchetState Status, string? Error)
    {
        public bool IsManaged => Status == RatchetState.Healthy;
    }

    public sealed class RatchetUpdateChecker
    {
        private const string NoServer = "No update server is configured for this build; the update check was not made.";
        private static bool _allMessagesOff; // "off for every SOLMEVIO application" on this computer
        private readonly RatchetUpdateCheckerConfig _config;
        private bool _messagesOff;
        private string? _skippedVersion;
        private bool _reminderDismissed;
        private DateTime _reminderShownUtc = DateTime.MinValue;

        public RatchetUpdateChecker(RatchetUpdateCheckerConfig config) =>
            _config = config ?? throw new ArgumentNullException(nameof(config));

        public bool AreUpdateMessagesOff => _messagesOff || _allMessagesOff;

        public Task<UpdateCheckResult> CheckForUpdateAsync(string installedVersion) =>
            Task.FromResult(new UpdateCheckResult
            {
                Status = UpdateCheckStatus.Error,
                Error = NoServer,
                LatestVersionText = installedVersion,
                RatchetState = RatchetState.NotInstalled,
                UpdateMessagesOff = AreUpdateMessagesOff,
            });

        public Task<RatchetAddResult> AddToRatchetAsync() =>
            Task.FromResult(new RatchetAddResult(RatchetState.NotInstalled, $"Ratchet is not installed; {_config.AppName} was not added."));

        public void SkipVersion(string version) => _skippedVersion = version;
        public void MarkRatchetReminderShown() => _reminderShownUtc = DateTime.UtcNow;
        public void DismissRatchetReminder() => _reminderDismissed = true;
        public void TurnOnUpdateMessages() => _messagesOff = _allMessagesOff = false;

        public void TurnOffUpdateMessages(bool allSolmevioApplications)
        {
            if (allSolmevioApplications) _allMessagesOff = true;
            else _messagesOff = true;
        }
    }
}
