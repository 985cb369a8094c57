/*
 * Main MDI window that hosts the configuration and monitoring child windows and reports service,
 * version, update and license state. The constructor wires the update banner and the `Changed`
 * event, and fills the service-status label once. `OnShown` then defers the first update check,
 * the 24-hour update timer and the first license refresh to the first idle moment. From then on
 * `timerSvcStatus` (30 seconds, set in the designer) re-reads the service status and license. Menu
 * handlers open children through `ShowMdiChild`, which reuses an open child of the same type and
 * clamps new ones to the MDI area.
 */
using System.ComponentModel;
using System.ServiceProcess;
using NotifyMeWhen.UI.Licensing;
using NotifyMeWhen.UI.Updates;
using Serilog;

namespace NotifyMeWhen;

public partial class frmMain : Form
{
    private readonly NotifyMeWhenUpdates _updates = NotifyMeWhenUpdates.ForProduct();
    private readonly UpdateBanner _banner;
    /// <summary>
    /// 24 hours is 86,400,000 ms, which fits in an int. The timer is not started here; the idle
    /// handler in `OnShown` starts it after the first check.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = (int)TimeSpan.FromHours(24).TotalMilliseconds };

    /// <summary>
    /// One adapter instance is shared by the status bar, the License window and the About box, so
    /// they all show the same last answer.
    /// </summary>
    private readonly ServiceLicenseAdapter _license = LicenseScreen.CreateAdapter();

    private const string ServiceName = "NotifyMeWhen.Svc";

    public frmMain()
    {
        InitializeComponent();

        // The designer's icon is replaced only when `AppIcon` yields one.
        var appIcon = AppIcon.Current;
        if (appIcon is not null)
            Icon = appIcon;

        _banner = new UpdateBanner(_updates);
        Controls.Add(_banner);
        // Moving the banner to the menu's index pushes the menu one step back. This places the
        // banner in z-order and docking order relative to the menu, not at the end where `Add` put
        // it.
        Controls.SetChildIndex(_banner, Controls.GetChildIndex(menuMain));

        // `Changed` may be raised off the UI thread; `OnUpdatesChanged` marshals itself back
        // before touching the banner.
        _updates.Changed += OnUpdatesChanged;

        // Each tick starts a new check; the handler returns to the message loop at the first
        // await.
        _updateTimer.Tick += async (_, _) => await _updates.CheckAsync();

        // Detaching on close stops later `Changed` events from reaching a closed form.
        FormClosed += (_, _) =>
        {
            _updateTimer.Stop();
            _updates.Changed -= OnUpdatesChanged;
        };

        // Fills the label right away instead of leaving "checking..." until the first 30-second
        // tick.
        UpdateServiceStatus();
        timerSvcStatus.Start();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // Declared as null first so the lambda can refer to itself when it unsubscribes.
        EventHandler? showed = null;
        showed = (_, _) =>
        {
            // `Idle` fires every time the message queue empties, so unsubscribing first makes this
            // body run only once.
            Application.Idle -= showed;
            // Not awaited, so the first paint is not held up by the network check or the license
            // query.
            _ = _updates.CheckAsync();
            _updateTimer.Start();
            _ = RefreshLicenseStatusAsync();
        };
        Application.Idle += showed;
    }

    private void OnUpdatesChanged()
    {
        if (IsDisposed)
            return;

        // `BeginInvoke` needs a window handle; before one exists the refresh runs directly on the
        // calling thread.
        if (IsHandleCreated && InvokeRequired)
        {
            BeginInvoke(OnUpdatesChanged);
            return;
        }

        _banner.RefreshNotices();
    }

    private void cascadeToolStripMenuItem_Click(object sender, EventArgs e) => LayoutMdi(MdiLayout.Cascade);
    private void tileHorizontalToolStripMenuItem_Click(object sender, EventArgs e) => LayoutMdi(MdiLayout.TileHorizontal);
    private void tileVerticalToolStripMenuItem_Click(object sender, EventArgs e) => LayoutMdi(MdiLayout.TileVertical);

    /// <summary>
    /// Matching uses the exact runtime type. When a match exists, the passed-in form is never
    /// shown.
    /// </summary>
    private void ShowMdiChild<T>(T form) where T : Form
    {
        foreach (var child in MdiChildren)
        {
            if (child.GetType() == typeof(T))
            {
                child.Activate();
                return;
            }
        }

        form.Icon = Icon;
        form.MdiParent = this;
        form.Show();

        // Runs after `Show` so the MDI client and the child's final size are both in place.
        FitInsideMdiArea(form);
    }

    /// <summary>
    /// Shrinks a child form that is larger than the MDI area so Close is always reachable;
    /// forms that are not IFitsAnySize also gain AutoScroll so their content stays reachable.
    /// </summary>
    private void FitInsideMdiArea(Form child)
    {
        // If there is no `MdiClient` or it has no area yet, the pattern fails and the child is
        // left as it is.
        var area = Controls.OfType<MdiClient>().FirstOrDefault()?.ClientSize;
        if (area is not { Width: > 0, Height: > 0 } area_)
            return;

        if (child.Width <= area_.Width && child.Height <= area_.Height)
            return;

        if (child is not IFitsAnySize)
        {
            // The minimum scroll size comes from the client size before shrinking, and only along
            // the axis that overflows. Example: area 800x400, child 600x500 gets (0, its client
            // height), so only vertical scrolling appears.
            child.AutoScrollMinSize = new Size(child.Width > area_.Width ? child.ClientSize.Width : 0,
                child.Height > area_.Height ? child.ClientSize.Height : 0);
            child.AutoScroll = true;
        }

        // Example: area 800x400, child 600x500 at (300,50) becomes 600x400. X is clamped to
        // 0..200, giving 200; Y is clamped to 0..0, giving 0.
        child.Size = new Size(Math.Min(child.Width, area_.Width), Math.Min(child.Height, area_.Height));
        child.Location = new Point(Math.Clamp(child.Left, 0, Math.Max(0, area_.Width - child.Width)),
                                   Math.Clamp(child.Top, 0, Math.Max(0, area_.Height - child.Height)));
    }

    // ---- Service status -------------------------------------------------

    private static string GetExeVersion(string exeFileName)
    {
        // Any failure reading the file's version info shows as "unknown" rather than breaking the
        // status line.
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, exeFileName);
            if (!File.Exists(path))
                return "not found";
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    private void UpdateServiceStatus()
    {
        // Both versions are re-read from files beside this app's base directory on every refresh.
        var versions = $"   (Svc {GetExeVersion("NotifyMeWhen.Svc.exe")} · UI {GetExeVersion("NotifyMeWhen.UI.exe")})";
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Reading `Status` throws `InvalidOperationException` when no service with this name
            // exists, which is shown as Not Installed.
            var status = sc.Status;
            lblServiceStatus.Text = $"{ServiceName}: {status}{versions}";
            lblServiceStatus.ForeColor = status == ServiceControllerStatus.Running
                ? Color.DarkGreen
                : Color.DarkRed;
        }
        catch (InvalidOperationException)
        {
            lblServiceStatus.Text = $"{ServiceName}: Not Installed{versions}";
            lblServiceStatus.ForeColor = SystemColors.GrayText;
        }
        catch (Exception ex)
        {
            lblServiceStatus.Text = $"{ServiceName}: {ex.Message}{versions}";
            lblServiceStatus.ForeColor = SystemColors.GrayText;
        }
    }

    /// <summary>
    /// Both steps run on the UI thread. The license refresh catches its own exceptions, so this
    /// async void handler does not raise them.
    /// </summary>
    private async void timerSvcStatus_Tick(object sender, EventArgs e)
    {
        UpdateServiceStatus();
        await RefreshLicenseStatusAsync();
    }

    /// <summary>
    /// Refreshes the status-bar license indicator. Colour: green = fine,
    /// amber = valid but with an expiry warning, red = invalid. Note that an expiry
    /// warning is not an error — it is a notice.
    /// </summary>
    private async Task RefreshLicenseStatusAsync()
    {
        try
        {
            // The await may complete after the window has closed, so the form is checked before
            // its labels are used.
            await _license.UpdateAsync();
            if (IsDisposed)
                return;

            // While the adapter has no answer the label is emptied instead of showing a guess.
            if (!_license.HasAnswer)
            {
                lblLicense.Text = string.Empty;
                return;
            }

            lblLicense.Text = "License: " + _license.StatusText;
            // All three link colours get the same value so the indicator keeps its colour when
            // hovered or clicked.
            lblLicense.LinkColor = lblLicense.ActiveLinkColor = lblLicense.VisitedLinkColor =
                _license.IsValid
                    ? (string.IsNullOrEmpty(_license.ExpiryWarning) ? Color.DarkGreen : Color.DarkOrange)
                    : Color.DarkRed;
        }
        catch (Exception ex)
        {
            // The license is best-effort here: a crash in a timer tick must never take the
            // child windows down with it.
            Log.Warning(ex, "Could not show the license state");
        }
    }

    private void lblLicense_Click(object sender, EventArgs e) => OpenLicenseWindow();

    // ---- Licensing ------------------------------------------------------

    /// <summary>Opens the License window.</summary>
    private void licenseToolStripMenuItem_Click(object sender, EventArgs e) => OpenLicenseWindow();

    private void OpenLicenseWindow()
    {
        // Checked here, before construction, so no second window is built and subscribed to
        // `LicenseChanged` only to be discarded by `ShowMdiChild`.
        if (MdiChildren.OfType<frmLicense>().FirstOrDefault() is { } existing)
        {
            existing.Activate();
            return;
        }

        var window = new frmLicense(_license);
        // A change made in the License window updates the status bar at once instead of on the
        // next tick.
        window.LicenseChanged += async (_, _) => await RefreshLicenseStatusAsync();
        ShowMdiChild(window);
    }

    // ---- Help → Updates -------------------------------------------------

    private void updatesToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (MdiChildren.OfType<frmUpdates>().FirstOrDefault() is { } existing)
        {
            existing.Activate();
            return;
        }

        // Versions are read once when the window opens; they are not refreshed while it stays
        // open.
        ShowMdiChild(new frmUpdates(
            _updates,
            GetExeVersion("NotifyMeWhen.Svc.exe"),
            GetExeVersion("NotifyMeWhen.UI.exe")));
    }

    private void SQLServerToolStripMenuItem_Click(object sender, EventArgs e) => ShowMdiChild(new frmSQLServerConfig());

    private void whenConfigToolStripMenuItem_Click(object sender, EventArgs e) => ShowMdiChild(new frmWhenConfig());

    private void ssmsWatchToolStripMenuItem_Click(object sender, EventArgs e) => ShowMdiChild(new frmSsmsWatch());

    private void pingMonitorToolStripMenuItem_Click(object sender, EventArgs e) => ShowMdiChild(new frmPingMonitor());

    private void startStopWatchToolStripMenuItem_Click(object sender, EventArgs e) => ShowMdiChild(new frmStartStopWatch());

    private void watchesToolStripMenuItem_Click(object sender, EventArgs e) => ShowMdiChild(new frmWatches());

    private void deliverySettingsToolStripMenuItem_Click(object sender, EventArgs e) => ShowMdiChild(new frmDeliverySettings());


    /// <summary>
    /// Shared by the sign-in and by the notification link built in `SendTestNotification`.
    /// </summary>
    private static string ClientId = "00000000-0000-0000-0000-000000000000";
    private static string TenantId = "common";
    private static string[] Scopes = new string[] { "User.Read", "TeamsActivity.Send" };

    /// <summary>
    /// Runs an interactive sign-in, then sends a test activity notification. Any failure in either
    /// step is printed, and the closing line is printed in both cases.
    /// </summary>
    private async void cmdAuthTeams_Click(object sender, EventArgs e)
    {
        var pca = await CreatePublicClientWithCache();
        Console.WriteLine("Opening browser for login...");
        try
        {
            var result = await pca.AcquireTokenInteractive(Scopes).ExecuteAsync();
            Console.WriteLine("Successfully logged in as: " + result.Account.Username);
            await SendTestNotification(result.AccessToken);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.Message);
        }
        Console.WriteLine("Setup complete. Your background service can now use this login.");
    }

    private static async Task<Microsoft.Identity.Client.IPublicClientApplication> CreatePublicClientWithCache()
    {
        // Registering the cache helper keeps the token cache in `notifymewhen_cache.bin` under
        // local application data, so it persists beyond this process.
        var storageProperties = new Microsoft.Identity.Client.Extensions.Msal.StorageCreationPropertiesBuilder("notifymewhen_cache.bin", System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)).Build();
        // The true argument asks MSAL to validate the authority.
        var pca = Microsoft.Identity.Client.PublicClientApplicationBuilder.Create(ClientId)
            .WithAuthority(Microsoft.Identity.Client.AzureCloudInstance.AzurePublic, TenantId, true)
            .WithDefaultRedirectUri()
            .Build();
        var cacheHelper = await Microsoft.Identity.Client.Extensions.Msal.MsalCacheHelper.CreateAsync(storageProperties);
        cacheHelper.RegisterCache(pca.UserTokenCache);
        return pca;
    }

    private static async Task SendTestNotification(string accessToken)
    {
        // The provider adds no credentials; the bearer token is attached per request in the header
        // callback below.
        var graphClient = new Microsoft.Graph.GraphServiceClient(new AnonymousAuthenticationProvider());
        var body = new Microsoft.Graph.Me.Teamwork.SendActivityNotification.SendActivityNotificationPostRequestBody
        {
            Topic = new Microsoft.Graph.Models.TeamworkActivityTopic
            {
                Source = Microsoft.Graph.Models.TeamworkActivityTopicSource.Text,
                Value = "Desktop App Test",
                WebUrl = $"https://teams.microsoft.com/l/entity/{ClientId}/notifications_dashboard"
            },
            ActivityType = "systemDefault",
            PreviewText = new Microsoft.Graph.Models.ItemBody { Content = "Initial Setup Successful!" },
            TemplateParameters = new List<Microsoft.Graph.Models.KeyValuePair>
                    {
                        new Microsoft.Graph.Models.KeyValuePair
                        {
                            Name = "text",
                            Value = "Your login is now saved for the background service."
                        }
                    }
        };

        await graphClient.Me.Teamwork.SendActivityNotification.PostAsync(body, (config) =>
        {
            config.Headers.Add("Authorization", $"Bearer {accessToken}");
        });
        Console.WriteLine("Test notification sent to Teams!");
    }

    /// <summary>
    /// The About window receives the installed version and whatever license text the shared adapter
    /// currently holds.
    /// </summary>
    private void aboutToolStripMenuItem_Click(object sender, EventArgs e) => ShowMdiChild(new frmAbout(_updates.InstalledVersion, _license.StatusText));
}
