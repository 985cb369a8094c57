namespace NotifyMeWhen.Monitoring;

/// <summary>Channels the service can deliver a report to.</summary>
public static class ReportDeliveryChannels
{
    /// <summary>
    /// Callers compare against these string values, so renaming one changes what matches.
    /// </summary>
    public const string Email = "Email";
    public const string Teams = "Teams";
    public const string Slack = "Slack";
    public const string SharePoint = "SharePoint";
}

/// <summary>Delivery status values for a report.</summary>
public static class ReportDeliveryStatus
{
    /// <summary>
    /// This is the status of one delivery, while ReportOutcomes summarises a whole report across
    /// all channels.
    /// </summary>
    public const string Pending = "Pending";
    public const string Sent = "Sent";
    public const string Failed = "Failed";
}

/// <summary>Per-report outcome after the channel attempts.</summary>
public static class ReportOutcomes
{
    public const string Sent = "Sent";
    public const string Retrying = "Retrying";
    /// <summary>At least one channel delivered and at least one did not.</summary>
    public const string PartlySent = "Partly sent";
    public const string Failed = "Failed";
    public const string Skipped = "Skipped";
    public const string Error = "Error";
}
