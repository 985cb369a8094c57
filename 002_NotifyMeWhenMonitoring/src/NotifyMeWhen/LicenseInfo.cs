namespace NotifyMeWhen;

/// <summary>Product identity and licensing constants.</summary>
public static class LicenseInfo
{
    /// <summary>Stable product ID used in licence records; it must never change.</summary>
    public const string ProductKey = "NotifyMeWhen";
    /// <summary>
    /// This is separate from ProductKey, so the shown name can change without touching licence
    /// records.
    /// </summary>
    public const string DisplayName = "NotifyMeWhen";
    public const string PurchaseUrl = "https://www.vendor.example/notifymewhen";
    public const string PrivacyUrl = "https://www.vendor.example/privacy";
    public const string SupportUrl = "https://support.vendor.example";
    /// <summary>Length of the trial, in days.</summary>
    public const int TrialDays = 7;
    /// <summary>Default location of the licence file.</summary>
    public const string DefaultLicenseFile = @"C:\ProgramData\NotifyMeWhen\License\license.dat";
}
