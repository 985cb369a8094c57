namespace NotifyMeWhen.Watches;

/// <summary>
/// Every kind of watch there is.
/// </summary>
public static class WatchTypeRegistry
{
    /// <summary> Every watch type. </summary>
    public static IReadOnlyList<IWatchType> All { get; } =
    [
        new FileWatchType(),
        new DiskSpaceWatchType(),
        new SqlQueryWatchType(),
        new SqlAgentJobWatchType(),
        new SqlBackupWatchType(),
        new SqlBlockingWatchType(),
        new SqlAvailabilityGroupWatchType(),
        new EventLogWatchType(),
        new LogFileWatchType(),
        new ScheduledTaskWatchType(),
        new WebPortWatchType(),
        new RebootWatchType(),
        new EmailMatchWatchType(),
        new FolderSizeWatchType(),
        new EventPresetWatchType(),
        new WindowsHealthWatchType(),
        new SystemLoadWatchType(),
        // new PingQualityWatchType(), // pending #11
        new SqlDatabaseStateWatchType(),
        new SqlFileSizeWatchType(),
        new SqlLongRunningJobWatchType(),
        new SqlAgQueueWatchType(),
        new SqlFailedLoginWatchType(),
        new SqlLogShippingWatchType(),
        new AzureDevOpsWatchType(),
        new ReleaseWatchType(),
        new M365HealthWatchType(),
        new HeartbeatWatchType(),
        new DiskForecastWatchType(),
        // new TimeDriftWatchType(), // pending #11
        // new NetworkShareWatchType(), // pending #11
        new RabbitMqWatchType(),
        new StripeWatchType(),
        new StatusPageWatchType(),
        new PageChangeWatchType(),
        new SqlLongQueryWatchType(),
        new SqlTempdbWatchType(),
        new SqlDeadlockWatchType(),
        new SqlPageLifeWatchType(),
        new SqlDbGrowthWatchType(),
        // new HangfireWatchType(), // pending #13
        new QuartzWatchType(),
        new HardwareWatchType(),
        new PrinterWatchType(),
        new IisLogWatchType(),
        new HyperVWatchType(),
        new StartupItemsWatchType(),
        new ListeningPortsWatchType(),
        new FirewallRulesWatchType(),
        new InstalledSoftwareWatchType(),
        new FileHashWatchType(),
        new ServiceStuckWatchType(),
        new ProcessLeakWatchType(),
        new NetworkAdapterWatchType(),
        new DiskLatencyWatchType(),
        new SqlMailReplicationWatchType(),
        new SqlCompareWatchType(),
        new PublicIpWatchType(),
        new GitHubWatchType(),
        // new MailDnsWatchType(), // pending #11
        new StoreWatchType(),
        new CommandWatchType(),
        new LocalAccountsWatchType(),
        new ServicesChangedWatchType(),
        new ScheduledTasksChangedWatchType(),
        new DefenderExclusionsWatchType(),
        new RootCertificatesWatchType(),
        new EnvironmentProxyWatchType(),
        new RansomwareTripwireWatchType(),
        new RemoteLogonWatchType(),
        new ProcessWatchType(),
        new AppCrashWatchType(),
        new BatteryWatchType(),
        new NetConfigWatchType(),
        new IdleMachineWatchType(),
        new PagefileWatchType(),
        new TcpPortWatchType(),
        new DnsRecordWatchType(),
        // new SnmpWatchType(), // pending #11
        // new LanScanWatchType(), // pending #11
        new DhcpScopeWatchType(),
        new SqlMemoryGrantWatchType(),
        new SqlLoginsWatchType(),
        new SqlDriftWatchType(),
        new SqlCheckDbWatchType(),
        new SqlLogReuseWatchType(),
        new SqlLinkedServerWatchType(),
        new SqlVersionWatchType(),
        new SqlErrorLogWatchType(),
        // new SqlPatchWatchType(), // pending #13
        // new HumioWatchType(), // pending #11
        new AzureWatchType(),
        // new JsonValueWatchType(), // pending #11
        new FileValueWatchType(),
        new MailRoundTripWatchType(),
        new MailboxWatchType(),
        // new SyntheticLoginWatchType(), // pending #11
        new ActiveDirectoryAccountsWatchType(),
        new ActiveDirectoryReplicationWatchType(),
        new ReminderWatchType(),
        new WeatherWatchType(),
        new ScheduledReportWatchType()
    ];

    /// <summary>
    /// Lookup is an ordinal, case-sensitive match on Type. The first match wins, so Type values
    /// must be unique across the list for Find to be predictable.
    /// </summary>
    public static IWatchType? Find(string type) => All.FirstOrDefault(t => string.Equals(t.Type, type, StringComparison.Ordinal));
}
