using System;

namespace NotifyMeWhen.Watches
{
    /// <summary>One entry of the operating system's update history.</summary>
    public sealed record UpdateHistoryEntry(DateTime WhenUtc, bool IsInstall, bool Succeeded, bool Failed, string Title);

    /// <summary>The state of the antivirus protection.</summary>
    public sealed record DefenderStatus(bool AntivirusEnabled, bool RealTimeEnabled, int SignatureAgeDays);
}
