namespace NotifyMeWhen
{
    partial class frmWatches
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListView lvWatches;
        private System.Windows.Forms.SplitContainer splitMain;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colType;
        private System.Windows.Forms.ColumnHeader colState;
        private System.Windows.Forms.ColumnHeader colDetail;
        private System.Windows.Forms.ColumnHeader colSince;
        private System.Windows.Forms.ColumnHeader colLast;
        private System.Windows.Forms.GroupBox grpWatch;
        private System.Windows.Forms.Label lblKind;
        private System.Windows.Forms.ComboBox cboKind;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.CheckBox chkEnabled;
        private System.Windows.Forms.Label lblCheck;
        private System.Windows.Forms.NumericUpDown numCheck;
        private System.Windows.Forms.Label lblTo;
        private System.Windows.Forms.TextBox txtRecipients;
        private System.Windows.Forms.Label lblNotice;
        private System.Windows.Forms.Panel pnlFields;
        private System.Windows.Forms.Button btnNew;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnTest;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Button btnRunLog;
        private System.Windows.Forms.TextBox txtResult;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Timer tmrRefresh;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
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
            this.colState = new System.Windows.Forms.ColumnHeader();
            this.colDetail = new System.Windows.Forms.ColumnHeader();
            this.colSince = new System.Windows.Forms.ColumnHeader();
            this.colLast = new System.Windows.Forms.ColumnHeader();
            this.grpWatch = new System.Windows.Forms.GroupBox();
            this.lblKind = new System.Windows.Forms.Label();
            this.cboKind = new System.Windows.Forms.ComboBox();
            this.lblDescription = new System.Windows.Forms.Label();
            this.lblName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.chkEnabled = new System.Windows.Forms.CheckBox();
            this.lblCheck = new System.Windows.Forms.Label();
            this.numCheck = new System.Windows.Forms.NumericUpDown();
            this.lblTo = new System.Windows.Forms.Label();
            this.txtRecipients = new System.Windows.Forms.TextBox();
            this.lblNotice = new System.Windows.Forms.Label();
            this.pnlFields = new System.Windows.Forms.Panel();
            this.btnNew = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnTest = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.btnRunLog = new System.Windows.Forms.Button();
            this.txtResult = new System.Windows.Forms.TextBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.splitMain = new System.Windows.Forms.SplitContainer();
            this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.numCheck)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            this.grpWatch.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitMain
            // 
            this.splitMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitMain.Location = new System.Drawing.Point(12, 12);
            this.splitMain.Name = "splitMain";
            this.splitMain.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitMain.Panel1
            // 
            this.splitMain.Panel1.Controls.Add(this.lvWatches);
            this.splitMain.Panel1MinSize = 80;
            // 
            // splitMain.Panel2
            // 
            this.splitMain.Panel2.Controls.Add(this.grpWatch);
            this.splitMain.Panel2MinSize = 300;
            this.splitMain.Size = new System.Drawing.Size(976, 710);
            this.splitMain.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitMain.SplitterDistance = 160;
            this.splitMain.SplitterWidth = 10;
            this.splitMain.TabIndex = 0;
            // 
            // lvWatches
            // 
            this.lvWatches.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colName,
            this.colType,
            this.colState,
            this.colDetail,
            this.colSince,
            this.colLast});
            this.lvWatches.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvWatches.FullRowSelect = true;
            this.lvWatches.HideSelection = false;
            this.lvWatches.Location = new System.Drawing.Point(0, 0);
            this.lvWatches.MultiSelect = false;
            this.lvWatches.Name = "lvWatches";
            this.lvWatches.Size = new System.Drawing.Size(976, 200);
            this.lvWatches.TabIndex = 0;
            this.lvWatches.UseCompatibleStateImageBehavior = false;
            this.lvWatches.View = System.Windows.Forms.View.Details;
            this.lvWatches.SelectedIndexChanged += new System.EventHandler(this.lvWatches_SelectedIndexChanged);
            // 
            // colName
            // 
            this.colName.Text = "Name";
            this.colName.Width = 190;
            // 
            // colType
            // 
            this.colType.Text = "Kind";
            this.colType.Width = 190;
            // 
            // colState
            // 
            this.colState.Text = "State";
            this.colState.Width = 80;
            // 
            // colDetail
            // 
            this.colDetail.Text = "Detail";
            this.colDetail.Width = 330;
            // 
            // colSince
            // 
            this.colSince.Text = "Since";
            this.colSince.Width = 110;
            // 
            // colLast
            // 
            this.colLast.Text = "Last check";
            this.colLast.Width = 80;
            // 
            // grpWatch
            // 
            this.grpWatch.Controls.Add(this.lblKind);
            this.grpWatch.Controls.Add(this.cboKind);
            this.grpWatch.Controls.Add(this.lblDescription);
            this.grpWatch.Controls.Add(this.lblName);
            this.grpWatch.Controls.Add(this.txtName);
            this.grpWatch.Controls.Add(this.chkEnabled);
            this.grpWatch.Controls.Add(this.lblCheck);
            this.grpWatch.Controls.Add(this.numCheck);
            this.grpWatch.Controls.Add(this.lblTo);
            this.grpWatch.Controls.Add(this.txtRecipients);
            this.grpWatch.Controls.Add(this.lblNotice);
            this.grpWatch.Controls.Add(this.pnlFields);
            this.grpWatch.Controls.Add(this.btnNew);
            this.grpWatch.Controls.Add(this.btnSave);
            this.grpWatch.Controls.Add(this.btnTest);
            this.grpWatch.Controls.Add(this.btnDelete);
            this.grpWatch.Controls.Add(this.btnRunLog);
            this.grpWatch.Controls.Add(this.txtResult);
            this.grpWatch.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpWatch.Location = new System.Drawing.Point(0, 0);
            this.grpWatch.Name = "grpWatch";
            this.grpWatch.Size = new System.Drawing.Size(976, 500);
            this.grpWatch.TabIndex = 1;
            this.grpWatch.TabStop = false;
            this.grpWatch.Text = "Watch";
            // 
            // lblKind
            // 
            this.lblKind.AutoSize = true;
            this.lblKind.Location = new System.Drawing.Point(14, 31);
            this.lblKind.Name = "lblKind";
            this.lblKind.Text = "Kind of watch";
            // 
            // cboKind
            // 
            this.cboKind.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboKind.Location = new System.Drawing.Point(140, 27);
            this.cboKind.Name = "cboKind";
            this.cboKind.Size = new System.Drawing.Size(320, 23);
            this.cboKind.TabIndex = 0;
            this.cboKind.SelectedIndexChanged += new System.EventHandler(this.cboKind_SelectedIndexChanged);
            // 
            // lblDescription
            // 
            this.lblDescription.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblDescription.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblDescription.Location = new System.Drawing.Point(472, 22);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(490, 34);
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Location = new System.Drawing.Point(14, 63);
            this.lblName.Name = "lblName";
            this.lblName.Text = "Name";
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(140, 59);
            this.txtName.MaxLength = 100;
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(320, 23);
            this.txtName.TabIndex = 1;
            // 
            // chkEnabled
            // 
            this.chkEnabled.AutoSize = true;
            this.chkEnabled.Checked = true;
            this.chkEnabled.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkEnabled.Location = new System.Drawing.Point(472, 61);
            this.chkEnabled.Name = "chkEnabled";
            this.chkEnabled.TabIndex = 2;
            this.chkEnabled.Text = "Enabled";
            this.chkEnabled.UseVisualStyleBackColor = true;
            // 
            // lblCheck
            // 
            this.lblCheck.AutoSize = true;
            this.lblCheck.Location = new System.Drawing.Point(570, 63);
            this.lblCheck.Name = "lblCheck";
            this.lblCheck.Text = "Check every (sec)";
            // 
            // numCheck
            // 
            this.numCheck.Location = new System.Drawing.Point(680, 59);
            this.numCheck.Maximum = new decimal(new int[] { 86400, 0, 0, 0 });
            this.numCheck.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
            this.numCheck.Name = "numCheck";
            this.numCheck.Size = new System.Drawing.Size(80, 23);
            this.numCheck.TabIndex = 3;
            this.numCheck.Value = new decimal(new int[] { 60, 0, 0, 0 });
            // 
            // lblTo
            // 
            this.lblTo.AutoSize = true;
            this.lblTo.Location = new System.Drawing.Point(14, 95);
            this.lblTo.Name = "lblTo";
            this.lblTo.Text = "Email to";
            // 
            // txtRecipients
            // 
            this.txtRecipients.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtRecipients.Location = new System.Drawing.Point(140, 91);
            this.txtRecipients.Name = "txtRecipients";
            this.txtRecipients.Size = new System.Drawing.Size(822, 23);
            this.txtRecipients.TabIndex = 4;
            // 
            // lblNotice
            // 
            this.lblNotice.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblNotice.ForeColor = System.Drawing.Color.DarkSlateGray;
            this.lblNotice.Location = new System.Drawing.Point(14, 120);
            this.lblNotice.Name = "lblNotice";
            this.lblNotice.Size = new System.Drawing.Size(948, 36);
            // 
            // pnlFields
            // 
            this.pnlFields.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.pnlFields.AutoScroll = true;
            this.pnlFields.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlFields.Location = new System.Drawing.Point(14, 160);
            this.pnlFields.Name = "pnlFields";
            this.pnlFields.Size = new System.Drawing.Size(948, 232);
            this.pnlFields.TabIndex = 5;
            // 
            // btnNew
            // 
            this.btnNew.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Bottom;
            this.btnNew.Location = new System.Drawing.Point(14, 402);
            this.btnNew.Name = "btnNew";
            this.btnNew.Size = new System.Drawing.Size(90, 28);
            this.btnNew.TabIndex = 6;
            this.btnNew.Text = "New";
            this.btnNew.UseVisualStyleBackColor = true;
            this.btnNew.Click += new System.EventHandler(this.btnNew_Click);
            // 
            // btnSave
            // 
            this.btnSave.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Bottom;
            this.btnSave.Location = new System.Drawing.Point(114, 402);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(90, 28);
            this.btnSave.TabIndex = 7;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnTest
            // 
            this.btnTest.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Bottom;
            this.btnTest.Location = new System.Drawing.Point(214, 402);
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new System.Drawing.Size(90, 28);
            this.btnTest.TabIndex = 8;
            this.btnTest.Text = "Test";
            this.btnTest.UseVisualStyleBackColor = true;
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Bottom;
            this.btnDelete.Enabled = false;
            this.btnDelete.Location = new System.Drawing.Point(314, 402);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(90, 28);
            this.btnDelete.TabIndex = 9;
            this.btnDelete.Text = "Delete";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // btnRunLog
            // 
            this.btnRunLog.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Bottom;
            this.btnRunLog.Enabled = false;
            this.btnRunLog.Location = new System.Drawing.Point(414, 402);
            this.btnRunLog.Name = "btnRunLog";
            this.btnRunLog.Size = new System.Drawing.Size(90, 28);
            this.btnRunLog.TabIndex = 9;
            this.btnRunLog.Text = "Run log...";
            this.btnRunLog.UseVisualStyleBackColor = true;
            this.btnRunLog.Visible = false;
            this.btnRunLog.Click += new System.EventHandler(this.btnRunLog_Click);
            // 
            // txtResult
            // 
            this.txtResult.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.txtResult.Location = new System.Drawing.Point(14, 448);
            this.txtResult.Multiline = true;
            this.txtResult.Name = "txtResult";
            this.txtResult.ReadOnly = true;
            this.txtResult.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtResult.Size = new System.Drawing.Size(948, 42);
            this.txtResult.TabIndex = 10;
            // 
            // lblStatus
            // 
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblStatus.Location = new System.Drawing.Point(12, 722);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
            this.lblStatus.Size = new System.Drawing.Size(976, 26);
            // 
            // tmrRefresh
            // 
            this.tmrRefresh.Interval = 3000;
            this.tmrRefresh.Tick += new System.EventHandler(this.tmrRefresh_Tick);
            // 
            // frmWatches
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 755);
            this.Controls.Add(this.splitMain);
            this.Controls.Add(this.lblStatus);
            this.Name = "frmWatches";
            this.Text = "Watches";
            this.Padding = new System.Windows.Forms.Padding(12, 12, 12, 7);
            this.Load += new System.EventHandler(this.frmWatches_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmWatches_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.numCheck)).EndInit();
            this.grpWatch.ResumeLayout(false);
            this.grpWatch.PerformLayout();
            this.splitMain.Panel1.ResumeLayout(false);
            this.splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
