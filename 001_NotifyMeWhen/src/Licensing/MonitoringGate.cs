namespace NotifyMeWhen.Licensing;

/// <summary>
/// Tiny seam the observation jobs use to stand down when the app is not licensed.
/// When unwired it returns true.
/// </summary>
public static class MonitoringGate
{
	/// <summary>
	/// Replace with the real licensing check at startup; until then every job is let through.
	/// </summary>
	public static Func<bool> Allowed { get; set; } = () => true;

	/// <summary>The single, canonical "paused" error reported by monitored-target checks.</summary>
	public const string NotLicensedError =
		"NotifyMeWhen is not licensed - alerts are paused. Start a free trial or activate a license in NotifyMeWhen's License window.";
}
