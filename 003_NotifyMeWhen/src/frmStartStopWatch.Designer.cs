using System.ComponentModel;
using System.Windows.Forms;

namespace NotifyMeWhen;

public partial class frmStartStopWatch
{
    private IContainer components = null!;
    private ListView lvWatches;
    private ColumnHeader colName;
    private ColumnHeader colType;
    private ColumnHeader colTarget;
    private ColumnHeader colNotify;
    private ColumnHeader colState;
    private ColumnHeader colSince;
    private ColumnHeader colDetail;
    private ColumnHeader colEnabled;
    private GroupBox grpWatch;
    private Label lblType;
    private ComboBox cboKind;
    private Label lblTarget;
    private ComboBox cboTarget;
    private Label lblName;
    private TextBox txtName;
    private Label lblEmailWhen;
    private CheckBox chkStart;
    private CheckBox chkStop;
    private Label lblCheck;
    private NumericUpDown numCheck;
    private Label lblConfirm;
    private NumericUpDown numConfirm;
    private Label lblConfirmHint;
    private Label lblTo;
    private TextBox txtRecipients;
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

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.lvWatches = new System.Windows.Forms.ListView();
        this.colName = new System.Windows.Forms.ColumnHeader();
        this.colType = new System.Windows.Forms.ColumnHeader();
        this.colTarget = new System.Windows.Forms.ColumnHeader();
        this.colNotify = new System.Windows.Forms.ColumnHeader();
        this.colState = new System.Windows.Forms.ColumnHeader();
        this.colSince = new System.Windows.Forms.ColumnHeader();
        this.colDetail = new System.Windows.Forms.ColumnHeader();
        this.colEnabled = new System.Windows.Forms.ColumnHeader();
        this.grpWatch = new System.Windows.Forms.GroupBox();
        this.lblType = new System.Windows.Forms.Label();
        this.cboKind = new System.Windows.Forms.ComboBox();
        this.lblTarget = new System.Windows.Forms.Label();
        this.cboTarget = new System.Windows.Forms.ComboBox();
        this.lblName = new System.Windows.Forms.Label();
        this.txtName = new System.Windows.Forms.TextBox();
        this.lblEmailWhen = new System.Windows.Forms.Label();
        this.chkStart = new System.Windows.Forms.CheckBox();
        this.chkStop = new System.Windows.Forms.CheckBox();
        this.lblCheck = new System.Windows.Forms.Label();
        this.numCheck = new System.Windows.Forms.NumericUpDown();
        this.lblConfirm = new System.Windows.Forms.Label();
        this.numConfirm = new System.Windows.Forms.NumericUpDown();
        this.lblConfirmHint = new System.Windows.Forms.Label();
        this.lblTo = new System.Windows.Forms.Label();
        this.txtRecipients = new System.Windows.Forms.TextBox();
        this.chkEnabled = new System.Windows.Forms.CheckBox();
        this.btnNew = new System.Windows.Forms.Button();
        this.btnSave = new System.Windows.Forms.Button();
        this.btnDelete = new System.Windows.Forms.Button();
        this.lblStatus = new System.Windows.Forms.Label();
        this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
        ((System.ComponentModel.ISupportInitialize)(this.numCheck)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.numConfirm)).BeginInit();
        this.grpWatch.SuspendLayout();
        this.SuspendLayout();
        //
        // lvWatches
        //
        this.lvWatches.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.lvWatches.Columns.AddRange([this.colName, this.colType, this.colTarget, this.colNotify, this.colState, this.colSince, this.colDetail, this.colEnabled]);
        this.lvWatches.FullRowSelect = true;
        this.lvWatches.HideSelection = false;
        this.lvWatches.Location = new System.Drawing.Point(12, 12);
        this.lvWatches.MultiSelect = false;
        this.lvWatches.Name = "lvWatches";
        this.lvWatches.Size = new System.Drawing.Size(876, 200);
        this.lvWatches.TabIndex = 0;
        this.lvWatches.UseCompatibleStateImageBehavior = false;
        this.lvWatches.View = System.Windows.Forms.View.Details;
        this.lvWatches.SelectedIndexChanged += new System.EventHandler(this.lvWatches_SelectedIndexChanged);
        this.colName.Text = "Name";
        this.colName.Width = 150;
        this.colType.Text = "Type";
        this.colType.Width = 90;
        this.colTarget.Text = "Service / application";
        this.colTarget.Width = 160;
        this.colNotify.Text = "Email when it";
        this.colNotify.Width = 100;
        this.colState.Text = "State";
        this.colState.Width = 90;
        this.colSince.Text = "Since";
        this.colSince.Width = 120;
        this.colDetail.Text = "Detail";
        this.colDetail.Width = 100;
        this.colEnabled.Text = "Enabled";
        this.colEnabled.Width = 60;
        //
        // grpWatch
        //
        this.grpWatch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.grpWatch.Controls.Add(this.lblType);
        this.grpWatch.Controls.Add(this.cboKind);
        this.grpWatch.Controls.Add(this.lblTarget);
        this.grpWatch.Controls.Add(this.cboTarget);
        this.grpWatch.Controls.Add(this.lblName);
        this.grpWatch.Controls.Add(this.txtName);
        this.grpWatch.Controls.Add(this.lblEmailWhen);
        this.grpWatch.Controls.Add(this.chkStart);
        this.grpWatch.Controls.Add(this.chkStop);
        this.grpWatch.Controls.Add(this.lblCheck);
        this.grpWatch.Controls.Add(this.numCheck);
        this.grpWatch.Controls.Add(this.lblConfirm);
        this.grpWatch.Controls.Add(this.numConfirm);
        this.grpWatch.Controls.Add(this.lblConfirmHint);
        this.grpWatch.Controls.Add(this.lblTo);
        this.grpWatch.Controls.Add(this.txtRecipients);
        this.grpWatch.Controls.Add(this.chkEnabled);
        this.grpWatch.Controls.Add(this.btnNew);
        this.grpWatch.Controls.Add(this.btnSave);
        this.grpWatch.Controls.Add(this.btnDelete);
        this.grpWatch.Location = new System.Drawing.Point(12, 222);
        this.grpWatch.Name = "grpWatch";
        this.grpWatch.Size = new System.Drawing.Size(876, 280);
        this.grpWatch.TabIndex = 1;
        this.grpWatch.TabStop = false;
        this.grpWatch.Text = "Watch";
        //
        // lblType
        //
        this.lblType.AutoSize = true;
        this.lblType.Location = new System.Drawing.Point(14, 32);
        this.lblType.Name = "lblType";
        this.lblType.Text = "Watch a";
        //
        // cboKind
        //
        this.cboKind.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cboKind.Items.AddRange(new object[] { "Windows service", "Application (program)" });
        this.cboKind.Location = new System.Drawing.Point(140, 28);
        this.cboKind.Name = "cboKind";
        this.cboKind.Size = new System.Drawing.Size(200, 23);
        this.cboKind.TabIndex = 0;
        this.cboKind.SelectedIndexChanged += new System.EventHandler(this.cboKind_SelectedIndexChanged);
        //
        // lblTarget
        //
        this.lblTarget.AutoSize = true;
        this.lblTarget.Location = new System.Drawing.Point(14, 64);
        this.lblTarget.Name = "lblTarget";
        this.lblTarget.Text = "Name";
        //
        // cboTarget
        //
        this.cboTarget.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.cboTarget.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
        this.cboTarget.Location = new System.Drawing.Point(140, 60);
        this.cboTarget.MaxLength = 256;
        this.cboTarget.Name = "cboTarget";
        this.cboTarget.Size = new System.Drawing.Size(716, 23);
        this.cboTarget.TabIndex = 1;
        //
        // lblName
        //
        this.lblName.AutoSize = true;
        this.lblName.Location = new System.Drawing.Point(14, 96);
        this.lblName.Name = "lblName";
        this.lblName.Text = "Label (optional)";
        //
        // txtName
        //
        this.txtName.Location = new System.Drawing.Point(140, 92);
        this.txtName.MaxLength = 100;
        this.txtName.Name = "txtName";
        this.txtName.Size = new System.Drawing.Size(300, 23);
        this.txtName.TabIndex = 2;
        //
        // lblEmailWhen
        //
        this.lblEmailWhen.AutoSize = true;
        this.lblEmailWhen.Location = new System.Drawing.Point(14, 128);
        this.lblEmailWhen.Name = "lblEmailWhen";
        this.lblEmailWhen.Text = "Email me when it";
        //
        // chkStart
        //
        this.chkStart.AutoSize = true;
        this.chkStart.Checked = true;
        this.chkStart.CheckState = System.Windows.Forms.CheckState.Checked;
        this.chkStart.Location = new System.Drawing.Point(140, 127);
        this.chkStart.Name = "chkStart";
        this.chkStart.TabIndex = 3;
        this.chkStart.Text = "starts";
        this.chkStart.UseVisualStyleBackColor = true;
        //
        // chkStop
        //
        this.chkStop.AutoSize = true;
        this.chkStop.Checked = true;
        this.chkStop.CheckState = System.Windows.Forms.CheckState.Checked;
        this.chkStop.Location = new System.Drawing.Point(215, 127);
        this.chkStop.Name = "chkStop";
        this.chkStop.TabIndex = 4;
        this.chkStop.Text = "stops";
        this.chkStop.UseVisualStyleBackColor = true;
        //
        // lblCheck
        //
        this.lblCheck.AutoSize = true;
        this.lblCheck.Location = new System.Drawing.Point(14, 160);
        this.lblCheck.Name = "lblCheck";
        this.lblCheck.Text = "Check every (sec)";
        //
        // numCheck
        //
        this.numCheck.Location = new System.Drawing.Point(140, 156);
        this.numCheck.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
        this.numCheck.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
        this.numCheck.Name = "numCheck";
        this.numCheck.Size = new System.Drawing.Size(70, 23);
        this.numCheck.TabIndex = 5;
        this.numCheck.Value = new decimal(new int[] { 5, 0, 0, 0 });
        //
        // lblConfirm
        //
        this.lblConfirm.AutoSize = true;
        this.lblConfirm.Location = new System.Drawing.Point(250, 160);
        this.lblConfirm.Name = "lblConfirm";
        this.lblConfirm.Text = "Change must last (sec)";
        //
        // numConfirm
        //
        this.numConfirm.Location = new System.Drawing.Point(390, 156);
        this.numConfirm.Maximum = new decimal(new int[] { 600, 0, 0, 0 });
        this.numConfirm.Name = "numConfirm";
        this.numConfirm.Size = new System.Drawing.Size(70, 23);
        this.numConfirm.TabIndex = 6;
        this.numConfirm.Value = new decimal(new int[] { 10, 0, 0, 0 });
        //
        // lblConfirmHint
        //
        this.lblConfirmHint.AutoSize = true;
        this.lblConfirmHint.ForeColor = System.Drawing.SystemColors.GrayText;
        this.lblConfirmHint.Location = new System.Drawing.Point(470, 160);
        this.lblConfirmHint.Name = "lblConfirmHint";
        this.lblConfirmHint.Text = "(ignores quick restarts; 0 = report at once)";
        //
        // lblTo
        //
        this.lblTo.AutoSize = true;
        this.lblTo.Location = new System.Drawing.Point(14, 194);
        this.lblTo.Name = "lblTo";
        this.lblTo.Text = "Email to";
        //
        // txtRecipients
        //
        this.txtRecipients.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtRecipients.Location = new System.Drawing.Point(140, 190);
        this.txtRecipients.Name = "txtRecipients";
        this.txtRecipients.Size = new System.Drawing.Size(716, 23);
        this.txtRecipients.TabIndex = 7;
        //
        // chkEnabled
        //
        this.chkEnabled.AutoSize = true;
        this.chkEnabled.Checked = true;
        this.chkEnabled.CheckState = System.Windows.Forms.CheckState.Checked;
        this.chkEnabled.Location = new System.Drawing.Point(140, 222);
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
        // frmStartStopWatch
        //
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(900, 540);
        this.Controls.Add(this.lvWatches);
        this.Controls.Add(this.grpWatch);
        this.Controls.Add(this.lblStatus);
        this.Name = "frmStartStopWatch";
        this.Text = "Start / Stop Watch";
        this.Load += new System.EventHandler(this.frmStartStopWatch_Load);
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmStartStopWatch_FormClosing);
        ((System.ComponentModel.ISupportInitialize)(this.numCheck)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.numConfirm)).EndInit();
        this.grpWatch.ResumeLayout(false);
        this.grpWatch.PerformLayout();
        this.ResumeLayout(false);
    }
}
