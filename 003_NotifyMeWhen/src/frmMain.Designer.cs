namespace NotifyMeWhen;

partial class frmMain
{
    private System.ComponentModel.IContainer components;

    private MenuStrip menuMain;
    private ToolStripMenuItem fileToolStripMenuItem;
    private ToolStripMenuItem aboutToolStripMenuItem;
    private ToolStripMenuItem helpToolStripMenuItem;
    private ToolStripMenuItem licenseToolStripMenuItem;
    private ToolStripMenuItem updatesToolStripMenuItem;
    private ToolStripSeparator helpSeparator;
    private ToolStripMenuItem serverConfigurationToolStripMenuItem;
    private ToolStripMenuItem sQLServerToolStripMenuItem;
    private ToolStripMenuItem windowsToolStripMenuItem;
    private ToolStripMenuItem windowToolStripMenuItem;
    private ToolStripMenuItem cascadeToolStripMenuItem;
    private ToolStripMenuItem tileHorizontalToolStripMenuItem;
    private ToolStripMenuItem tileVerticalToolStripMenuItem;
    private ToolStripMenuItem whenConfigToolStripMenuItem;
    private ToolStripMenuItem ssmsWatchToolStripMenuItem;
    private ToolStripMenuItem pingMonitorToolStripMenuItem;
    private ToolStripMenuItem startStopWatchToolStripMenuItem;
    private ToolStripMenuItem watchesToolStripMenuItem;
    private ToolStripMenuItem deliverySettingsToolStripMenuItem;
    private StatusStrip statusMain;
    private ToolStripStatusLabel lblServiceStatus;
    private ToolStripStatusLabel lblLicense;
    private System.Windows.Forms.Timer timerSvcStatus;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        menuMain = new MenuStrip();
        fileToolStripMenuItem = new ToolStripMenuItem();
        serverConfigurationToolStripMenuItem = new ToolStripMenuItem();
        sQLServerToolStripMenuItem = new ToolStripMenuItem();
        windowsToolStripMenuItem = new ToolStripMenuItem();
        aboutToolStripMenuItem = new ToolStripMenuItem();
        helpToolStripMenuItem = new ToolStripMenuItem();
        licenseToolStripMenuItem = new ToolStripMenuItem();
        updatesToolStripMenuItem = new ToolStripMenuItem();
        helpSeparator = new ToolStripSeparator();
        windowToolStripMenuItem = new ToolStripMenuItem();
        cascadeToolStripMenuItem = new ToolStripMenuItem();
        tileHorizontalToolStripMenuItem = new ToolStripMenuItem();
        tileVerticalToolStripMenuItem = new ToolStripMenuItem();
        whenConfigToolStripMenuItem = new ToolStripMenuItem();
        ssmsWatchToolStripMenuItem = new ToolStripMenuItem();
        pingMonitorToolStripMenuItem = new ToolStripMenuItem();
        startStopWatchToolStripMenuItem = new ToolStripMenuItem();
        watchesToolStripMenuItem = new ToolStripMenuItem();
        deliverySettingsToolStripMenuItem = new ToolStripMenuItem();
        statusMain = new StatusStrip();
        lblServiceStatus = new ToolStripStatusLabel();
        lblLicense = new ToolStripStatusLabel();
        timerSvcStatus = new System.Windows.Forms.Timer(components);
        menuMain.SuspendLayout();
        statusMain.SuspendLayout();
        SuspendLayout();
        // 
        // menuMain
        // 
        menuMain.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, windowToolStripMenuItem, helpToolStripMenuItem });
        menuMain.Location = new Point(0, 0);
        menuMain.MdiWindowListItem = windowToolStripMenuItem;
        menuMain.Name = "menuMain";
        menuMain.Size = new Size(800, 24);
        menuMain.TabIndex = 0;
        menuMain.Text = "menuMain";
        // 
        // fileToolStripMenuItem
        // 
        fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { serverConfigurationToolStripMenuItem, whenConfigToolStripMenuItem, ssmsWatchToolStripMenuItem, pingMonitorToolStripMenuItem, startStopWatchToolStripMenuItem, watchesToolStripMenuItem, deliverySettingsToolStripMenuItem });
        fileToolStripMenuItem.Name = "fileToolStripMenuItem";
        fileToolStripMenuItem.Size = new Size(37, 20);
        fileToolStripMenuItem.Text = "File";
        // 
        // serverConfigurationToolStripMenuItem
        // 
        serverConfigurationToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { sQLServerToolStripMenuItem, windowsToolStripMenuItem });
        serverConfigurationToolStripMenuItem.Name = "serverConfigurationToolStripMenuItem";
        serverConfigurationToolStripMenuItem.Size = new Size(183, 22);
        serverConfigurationToolStripMenuItem.Text = "Server Configuration";
        // 
        // sQLServerToolStripMenuItem
        // 
        sQLServerToolStripMenuItem.Name = "sQLServerToolStripMenuItem";
        sQLServerToolStripMenuItem.Size = new Size(130, 22);
        sQLServerToolStripMenuItem.Text = "SQL Server";
        sQLServerToolStripMenuItem.Click += SQLServerToolStripMenuItem_Click;
        // 
        // windowsToolStripMenuItem
        // 
        windowsToolStripMenuItem.Name = "windowsToolStripMenuItem";
        windowsToolStripMenuItem.Size = new Size(130, 22);
        windowsToolStripMenuItem.Text = "Windows";
        // 
        // aboutToolStripMenuItem
        // 
        aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
        aboutToolStripMenuItem.Size = new Size(197, 22);
        aboutToolStripMenuItem.Text = "&About NotifyMeWhen";
        aboutToolStripMenuItem.Click += aboutToolStripMenuItem_Click;
        // 
        // helpToolStripMenuItem
        // 
        helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { licenseToolStripMenuItem, updatesToolStripMenuItem, helpSeparator, aboutToolStripMenuItem });
        helpToolStripMenuItem.Name = "helpToolStripMenuItem";
        helpToolStripMenuItem.Size = new Size(44, 20);
        helpToolStripMenuItem.Text = "&Help";
        // 
        // licenseToolStripMenuItem
        // 
        licenseToolStripMenuItem.Name = "licenseToolStripMenuItem";
        licenseToolStripMenuItem.Size = new Size(197, 22);
        licenseToolStripMenuItem.Text = "&License...";
        licenseToolStripMenuItem.Click += licenseToolStripMenuItem_Click;
        // 
        // updatesToolStripMenuItem
        // 
        updatesToolStripMenuItem.Name = "updatesToolStripMenuItem";
        updatesToolStripMenuItem.Size = new Size(197, 22);
        updatesToolStripMenuItem.Text = "&Updates...";
        updatesToolStripMenuItem.Click += updatesToolStripMenuItem_Click;
        // 
        // helpSeparator
        // 
        helpSeparator.Name = "helpSeparator";
        helpSeparator.Size = new Size(194, 6);
        // 
        // windowToolStripMenuItem
        // 
        windowToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { cascadeToolStripMenuItem, tileHorizontalToolStripMenuItem, tileVerticalToolStripMenuItem });
        windowToolStripMenuItem.Name = "windowToolStripMenuItem";
        windowToolStripMenuItem.Size = new Size(63, 20);
        windowToolStripMenuItem.Text = "&Window";
        // 
        // cascadeToolStripMenuItem
        // 
        cascadeToolStripMenuItem.Name = "cascadeToolStripMenuItem";
        cascadeToolStripMenuItem.Size = new Size(151, 22);
        cascadeToolStripMenuItem.Text = "&Cascade";
        cascadeToolStripMenuItem.Click += cascadeToolStripMenuItem_Click;
        // 
        // tileHorizontalToolStripMenuItem
        // 
        tileHorizontalToolStripMenuItem.Name = "tileHorizontalToolStripMenuItem";
        tileHorizontalToolStripMenuItem.Size = new Size(151, 22);
        tileHorizontalToolStripMenuItem.Text = "Tile &Horizontal";
        tileHorizontalToolStripMenuItem.Click += tileHorizontalToolStripMenuItem_Click;
        // 
        // tileVerticalToolStripMenuItem
        // 
        tileVerticalToolStripMenuItem.Name = "tileVerticalToolStripMenuItem";
        tileVerticalToolStripMenuItem.Size = new Size(151, 22);
        tileVerticalToolStripMenuItem.Text = "Tile &Vertical";
        tileVerticalToolStripMenuItem.Click += tileVerticalToolStripMenuItem_Click;
        // 
        // whenConfigToolStripMenuItem
        // 
        whenConfigToolStripMenuItem.Name = "whenConfigToolStripMenuItem";
        whenConfigToolStripMenuItem.Size = new Size(183, 22);
        whenConfigToolStripMenuItem.Text = "When Config";
        whenConfigToolStripMenuItem.Click += whenConfigToolStripMenuItem_Click;
        // 
        // ssmsWatchToolStripMenuItem
        // 
        ssmsWatchToolStripMenuItem.Name = "ssmsWatchToolStripMenuItem";
        ssmsWatchToolStripMenuItem.Size = new Size(183, 22);
        ssmsWatchToolStripMenuItem.Text = "SSMS Query Watch";
        ssmsWatchToolStripMenuItem.Click += ssmsWatchToolStripMenuItem_Click;
        // 
        // pingMonitorToolStripMenuItem
        // 
        pingMonitorToolStripMenuItem.Name = "pingMonitorToolStripMenuItem";
        pingMonitorToolStripMenuItem.Size = new Size(183, 22);
        pingMonitorToolStripMenuItem.Text = "Ping Monitor";
        pingMonitorToolStripMenuItem.Click += pingMonitorToolStripMenuItem_Click;
        // 
        // startStopWatchToolStripMenuItem
        // 
        startStopWatchToolStripMenuItem.Name = "startStopWatchToolStripMenuItem";
        startStopWatchToolStripMenuItem.Size = new Size(183, 22);
        startStopWatchToolStripMenuItem.Text = "Start / Stop Watch";
        startStopWatchToolStripMenuItem.Click += startStopWatchToolStripMenuItem_Click;
        // 
        // watchesToolStripMenuItem
        // 
        watchesToolStripMenuItem.Name = "watchesToolStripMenuItem";
        watchesToolStripMenuItem.Size = new Size(183, 22);
        watchesToolStripMenuItem.Text = "More Watches...";
        watchesToolStripMenuItem.Click += watchesToolStripMenuItem_Click;
        // 
        // deliverySettingsToolStripMenuItem
        // 
        deliverySettingsToolStripMenuItem.Name = "deliverySettingsToolStripMenuItem";
        deliverySettingsToolStripMenuItem.Size = new Size(183, 22);
        deliverySettingsToolStripMenuItem.Text = "Delivery Settings...";
        deliverySettingsToolStripMenuItem.Click += deliverySettingsToolStripMenuItem_Click;
        // 
        // statusMain
        // 
        statusMain.Items.AddRange(new ToolStripItem[] { lblServiceStatus, lblLicense });
        statusMain.Location = new Point(0, 428);
        statusMain.Name = "statusMain";
        statusMain.Size = new Size(800, 22);
        statusMain.TabIndex = 1;
        // 
        // lblServiceStatus
        // 
        lblServiceStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblServiceStatus.Name = "lblServiceStatus";
        lblServiceStatus.Size = new Size(160, 17);
        lblServiceStatus.Text = "NotifyMeWhen.Svc: checking...";
        // 
        // lblLicense
        // 
        lblLicense.IsLink = true;
        lblLicense.Margin = new Padding(16, 3, 0, 2);
        lblLicense.Name = "lblLicense";
        lblLicense.Size = new Size(0, 17);
        lblLicense.ToolTipText = "Open the License window";
        lblLicense.Click += lblLicense_Click;
        // 
        // timerSvcStatus
        // 
        timerSvcStatus.Interval = 30000;
        timerSvcStatus.Tick += timerSvcStatus_Tick;
        // 
        // frmMain
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Controls.Add(statusMain);
        Controls.Add(menuMain);
        IsMdiContainer = true;
        MainMenuStrip = menuMain;
        Name = "frmMain";
        Text = "NotifyMeWhen...";
        WindowState = FormWindowState.Maximized;
        menuMain.ResumeLayout(false);
        menuMain.PerformLayout();
        statusMain.ResumeLayout(false);
        statusMain.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
