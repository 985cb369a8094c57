using System.ComponentModel;
using System.Windows.Forms;

namespace NotifyMeWhen;

public partial class frmPingMonitor
{
    private IContainer components = null!;
    private ListView lvMonitors;
    private ColumnHeader colName;
    private ColumnHeader colHost;
    private ColumnHeader colState;
    private ColumnHeader colLastPing;
    private ColumnHeader colFailures;
    private ColumnHeader colDownSince;
    private ColumnHeader colDetail;
    private ColumnHeader colEnabled;
    private GroupBox grpMonitor;
    private Label lblHost;
    private TextBox txtHost;
    private Label lblName;
    private TextBox txtName;
    private Label lblInterval;
    private NumericUpDown numInterval;
    private Label lblTimeout;
    private NumericUpDown numTimeout;
    private Label lblFailures;
    private NumericUpDown numFailures;
    private Label lblWindow;
    private NumericUpDown numWindow;
    private Label lblTo;
    private TextBox txtRecipients;
    private CheckBox chkRecovery;
    private CheckBox chkEnabled;
    private Button btnNew;
    private Button btnSave;
    private Button btnDelete;
    private Label lblStatus;
    private System.Windows.Forms.Timer tmrRefresh;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private static Label NewLabel(string name, string text, int x, int y) =>
        new() { AutoSize = true, Location = new System.Drawing.Point(x, y), Name = name, Text = text };

    private static NumericUpDown NewNumber(string name, int x, int y, int min, int max, int value, int tab) => new()
    {
        Location = new System.Drawing.Point(x, y),
        Minimum = min,
        Maximum = max,
        Value = value,
        Name = name,
        Size = new System.Drawing.Size(80, 23),
        TabIndex = tab
    };

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.lvMonitors = new System.Windows.Forms.ListView();
        this.colName = new System.Windows.Forms.ColumnHeader { Text = "Name", Width = 150 };
        this.colHost = new System.Windows.Forms.ColumnHeader { Text = "Host", Width = 150 };
        this.colState = new System.Windows.Forms.ColumnHeader { Text = "State", Width = 80 };
        this.colLastPing = new System.Windows.Forms.ColumnHeader { Text = "Last ping", Width = 110 };
        this.colFailures = new System.Windows.Forms.ColumnHeader { Text = "Failures", Width = 70 };
        this.colDownSince = new System.Windows.Forms.ColumnHeader { Text = "Down since", Width = 110 };
        this.colDetail = new System.Windows.Forms.ColumnHeader { Text = "Detail", Width = 140 };
        this.colEnabled = new System.Windows.Forms.ColumnHeader { Text = "Enabled", Width = 60 };
        this.grpMonitor = new System.Windows.Forms.GroupBox();
        this.lblHost = NewLabel("lblHost", "Host name or IP", 14, 32);
        this.txtHost = new System.Windows.Forms.TextBox();
        this.lblName = NewLabel("lblName", "Label (optional)", 14, 64);
        this.txtName = new System.Windows.Forms.TextBox();
        this.lblInterval = NewLabel("lblInterval", "Ping every (sec)", 14, 96);
        this.numInterval = NewNumber("numInterval", 140, 92, 1, 3600, 10, 2);
        this.lblTimeout = NewLabel("lblTimeout", "Timeout (ms)", 250, 96);
        this.numTimeout = NewNumber("numTimeout", 350, 92, 100, 30000, 2000, 3);
        this.lblFailures = NewLabel("lblFailures", "Down after failures", 14, 128);
        this.numFailures = NewNumber("numFailures", 140, 124, 1, 1000, 3, 4);
        this.lblWindow = NewLabel("lblWindow", "within (sec)", 250, 128);
        this.numWindow = NewNumber("numWindow", 350, 124, 1, 86400, 60, 5);
        this.lblTo = NewLabel("lblTo", "Email to", 14, 162);
        this.txtRecipients = new System.Windows.Forms.TextBox();
        this.chkRecovery = new System.Windows.Forms.CheckBox();
        this.chkEnabled = new System.Windows.Forms.CheckBox();
        this.btnNew = new System.Windows.Forms.Button();
        this.btnSave = new System.Windows.Forms.Button();
        this.btnDelete = new System.Windows.Forms.Button();
        this.lblStatus = new System.Windows.Forms.Label();
        this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
        this.grpMonitor.SuspendLayout();
        this.SuspendLayout();
        //
        // lvMonitors
        //
        this.lvMonitors.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.lvMonitors.Columns.AddRange([this.colName, this.colHost, this.colState, this.colLastPing, this.colFailures, this.colDownSince, this.colDetail, this.colEnabled]);
        this.lvMonitors.FullRowSelect = true;
        this.lvMonitors.HideSelection = false;
        this.lvMonitors.Location = new System.Drawing.Point(12, 12);
        this.lvMonitors.MultiSelect = false;
        this.lvMonitors.Name = "lvMonitors";
        this.lvMonitors.Size = new System.Drawing.Size(876, 200);
        this.lvMonitors.TabIndex = 0;
        this.lvMonitors.UseCompatibleStateImageBehavior = false;
        this.lvMonitors.View = System.Windows.Forms.View.Details;
        this.lvMonitors.SelectedIndexChanged += new System.EventHandler(this.lvMonitors_SelectedIndexChanged);
        //
        // grpMonitor
        //
        this.grpMonitor.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.grpMonitor.Controls.AddRange([this.lblHost, this.txtHost, this.lblName, this.txtName, this.lblInterval, this.numInterval,
            this.lblTimeout, this.numTimeout, this.lblFailures, this.numFailures, this.lblWindow, this.numWindow, this.lblTo,
            this.txtRecipients, this.chkRecovery, this.chkEnabled, this.btnNew, this.btnSave, this.btnDelete]);
        this.grpMonitor.Location = new System.Drawing.Point(12, 222);
        this.grpMonitor.Name = "grpMonitor";
        this.grpMonitor.Size = new System.Drawing.Size(876, 280);
        this.grpMonitor.TabIndex = 1;
        this.grpMonitor.TabStop = false;
        this.grpMonitor.Text = "Ping monitor";
        //
        // txtHost
        //
        this.txtHost.Location = new System.Drawing.Point(140, 28);
        this.txtHost.MaxLength = 253;
        this.txtHost.Name = "txtHost";
        this.txtHost.Size = new System.Drawing.Size(300, 23);
        this.txtHost.TabIndex = 0;
        //
        // txtName
        //
        this.txtName.Location = new System.Drawing.Point(140, 60);
        this.txtName.MaxLength = 100;
        this.txtName.Name = "txtName";
        this.txtName.Size = new System.Drawing.Size(300, 23);
        this.txtName.TabIndex = 1;
        //
        // txtRecipients
        //
        this.txtRecipients.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtRecipients.Location = new System.Drawing.Point(140, 158);
        this.txtRecipients.Name = "txtRecipients";
        this.txtRecipients.Size = new System.Drawing.Size(716, 23);
        this.txtRecipients.TabIndex = 6;
        //
        // chkRecovery
        //
        this.chkRecovery.AutoSize = true;
        this.chkRecovery.Checked = true;
        this.chkRecovery.CheckState = System.Windows.Forms.CheckState.Checked;
        this.chkRecovery.Location = new System.Drawing.Point(140, 192);
        this.chkRecovery.Name = "chkRecovery";
        this.chkRecovery.TabIndex = 7;
        this.chkRecovery.Text = "Email when it answers again";
        this.chkRecovery.UseVisualStyleBackColor = true;
        //
        // chkEnabled
        //
        this.chkEnabled.AutoSize = true;
        this.chkEnabled.Checked = true;
        this.chkEnabled.CheckState = System.Windows.Forms.CheckState.Checked;
        this.chkEnabled.Location = new System.Drawing.Point(140, 218);
        this.chkEnabled.Name = "chkEnabled";
        this.chkEnabled.TabIndex = 8;
        this.chkEnabled.Text = "Enabled";
        this.chkEnabled.UseVisualStyleBackColor = true;
        //
        // btnNew
        //
        this.btnNew.Location = new System.Drawing.Point(140, 244);
        this.btnNew.Name = "btnNew";
        this.btnNew.Size = new System.Drawing.Size(90, 28);
        this.btnNew.TabIndex = 9;
        this.btnNew.Text = "New";
        this.btnNew.UseVisualStyleBackColor = true;
        this.btnNew.Click += new System.EventHandler(this.btnNew_Click);
        //
        // btnSave
        //
        this.btnSave.Location = new System.Drawing.Point(240, 244);
        this.btnSave.Name = "btnSave";
        this.btnSave.Size = new System.Drawing.Size(90, 28);
        this.btnSave.TabIndex = 10;
        this.btnSave.Text = "Save";
        this.btnSave.UseVisualStyleBackColor = true;
        this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
        //
        // btnDelete
        //
        this.btnDelete.Enabled = false;
        this.btnDelete.Location = new System.Drawing.Point(340, 244);
        this.btnDelete.Name = "btnDelete";
        this.btnDelete.Size = new System.Drawing.Size(90, 28);
        this.btnDelete.TabIndex = 11;
        this.btnDelete.Text = "Delete";
        this.btnDelete.UseVisualStyleBackColor = true;
        this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
        //
        // lblStatus
        //
        this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
        this.lblStatus.Location = new System.Drawing.Point(12, 510);
        this.lblStatus.Name = "lblStatus";
        this.lblStatus.Size = new System.Drawing.Size(876, 20);
        //
        // tmrRefresh
        //
        this.tmrRefresh.Interval = 3000;
        this.tmrRefresh.Tick += new System.EventHandler(this.tmrRefresh_Tick);
        //
        // frmPingMonitor
        //
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(900, 540);
        this.Controls.Add(this.lvMonitors);
        this.Controls.Add(this.grpMonitor);
        this.Controls.Add(this.lblStatus);
        this.Name = "frmPingMonitor";
        this.Text = "Ping Monitor";
        this.Load += new System.EventHandler(this.frmPingMonitor_Load);
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmPingMonitor_FormClosing);
        this.grpMonitor.ResumeLayout(false);
        this.grpMonitor.PerformLayout();
        this.ResumeLayout(false);
    }
}
