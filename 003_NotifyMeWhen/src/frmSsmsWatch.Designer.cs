namespace NotifyMeWhen
{
    partial class frmSsmsWatch
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label lblWindows = new System.Windows.Forms.Label();
        private System.Windows.Forms.Button btnRefresh = new System.Windows.Forms.Button();
        private System.Windows.Forms.ListView lvWindows = new System.Windows.Forms.ListView();
        private System.Windows.Forms.ColumnHeader colWinFile = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.ColumnHeader colWinServer = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.ColumnHeader colWinDatabase = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.ColumnHeader colWinLogin = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.ColumnHeader colWinSpid = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.ColumnHeader colWinFront = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.Label lblRecipients = new System.Windows.Forms.Label();
        private System.Windows.Forms.TextBox txtRecipients = new System.Windows.Forms.TextBox();
        private System.Windows.Forms.Button btnWatch = new System.Windows.Forms.Button();
        private System.Windows.Forms.Label lblHint = new System.Windows.Forms.Label();
        private System.Windows.Forms.Label lblWatching = new System.Windows.Forms.Label();
        private System.Windows.Forms.ListView lvWatches = new System.Windows.Forms.ListView();
        private System.Windows.Forms.ColumnHeader colWatchFile = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.ColumnHeader colWatchServer = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.ColumnHeader colWatchState = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.ColumnHeader colWatchElapsed = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.ColumnHeader colWatchDetail = new System.Windows.Forms.ColumnHeader();
        private System.Windows.Forms.Button btnStop = new System.Windows.Forms.Button();
        private System.Windows.Forms.Label lblStatus = new System.Windows.Forms.Label();
        private System.Windows.Forms.Timer tmrTick;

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
            this.tmrTick = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();

            this.lblWindows.AutoSize = true;
            this.lblWindows.Location = new System.Drawing.Point(12, 14);
            this.lblWindows.Name = "lblWindows";
            this.lblWindows.Text = "SSMS query windows (connected):";

            this.btnRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
            this.btnRefresh.Location = new System.Drawing.Point(813, 8);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(75, 27);
            this.btnRefresh.TabIndex = 0;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);

            this.lvWindows.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lvWindows.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colWinFile,
            this.colWinServer,
            this.colWinDatabase,
            this.colWinLogin,
            this.colWinSpid,
            this.colWinFront});
            this.lvWindows.FullRowSelect = true;
            this.lvWindows.HideSelection = false;
            this.lvWindows.Location = new System.Drawing.Point(12, 40);
            this.lvWindows.MultiSelect = false;
            this.lvWindows.Name = "lvWindows";
            this.lvWindows.Size = new System.Drawing.Size(876, 160);
            this.lvWindows.TabIndex = 1;
            this.lvWindows.UseCompatibleStateImageBehavior = false;
            this.lvWindows.View = System.Windows.Forms.View.Details;
            this.lvWindows.SelectedIndexChanged += new System.EventHandler(this.lvWindows_SelectedIndexChanged);
            this.lvWindows.DoubleClick += new System.EventHandler(this.btnWatch_Click);
            this.colWinFile.Text = "Window";
            this.colWinFile.Width = 230;
            this.colWinServer.Text = "Server";
            this.colWinServer.Width = 200;
            this.colWinDatabase.Text = "Database";
            this.colWinDatabase.Width = 130;
            this.colWinLogin.Text = "Login";
            this.colWinLogin.Width = 170;
            this.colWinSpid.Text = "SPID";
            this.colWinSpid.Width = 55;
            this.colWinFront.Text = "In front";
            this.colWinFront.Width = 60;

            this.lblRecipients.AutoSize = true;
            this.lblRecipients.Location = new System.Drawing.Point(12, 214);
            this.lblRecipients.Name = "lblRecipients";
            this.lblRecipients.Text = "Email to:";

            this.txtRecipients.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRecipients.Location = new System.Drawing.Point(75, 210);
            this.txtRecipients.Name = "txtRecipients";
            this.txtRecipients.Size = new System.Drawing.Size(640, 23);
            this.txtRecipients.TabIndex = 2;

            this.btnWatch.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
            this.btnWatch.Enabled = false;
            this.btnWatch.Location = new System.Drawing.Point(728, 207);
            this.btnWatch.Name = "btnWatch";
            this.btnWatch.Size = new System.Drawing.Size(160, 28);
            this.btnWatch.TabIndex = 3;
            this.btnWatch.Text = "Watch selected window";
            this.btnWatch.UseVisualStyleBackColor = true;
            this.btnWatch.Click += new System.EventHandler(this.btnWatch_Click);

            this.lblHint.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblHint.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblHint.Location = new System.Drawing.Point(12, 240);
            this.lblHint.Name = "lblHint";
            this.lblHint.Size = new System.Drawing.Size(876, 32);
            this.lblHint.Text = "Select a window and click Watch. You get one email when its query finishes - whe" +
    "ther it is already running or you start it afterwards, and even if the tab is no" +
    "t in front. The email never contains query text or results.";

            this.lblWatching.AutoSize = true;
            this.lblWatching.Location = new System.Drawing.Point(12, 280);
            this.lblWatching.Name = "lblWatching";
            this.lblWatching.Text = "Watching:";

            this.lvWatches.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lvWatches.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colWatchFile,
            this.colWatchServer,
            this.colWatchState,
            this.colWatchElapsed,
            this.colWatchDetail});
            this.lvWatches.FullRowSelect = true;
            this.lvWatches.HideSelection = false;
            this.lvWatches.Location = new System.Drawing.Point(12, 302);
            this.lvWatches.MultiSelect = false;
            this.lvWatches.Name = "lvWatches";
            this.lvWatches.Size = new System.Drawing.Size(876, 200);
            this.lvWatches.TabIndex = 4;
            this.lvWatches.UseCompatibleStateImageBehavior = false;
            this.lvWatches.View = System.Windows.Forms.View.Details;
            this.lvWatches.SelectedIndexChanged += new System.EventHandler(this.lvWatches_SelectedIndexChanged);
            this.colWatchFile.Text = "Window";
            this.colWatchFile.Width = 200;
            this.colWatchServer.Text = "Server";
            this.colWatchServer.Width = 190;
            this.colWatchState.Text = "State";
            this.colWatchState.Width = 120;
            this.colWatchElapsed.Text = "Query time";
            this.colWatchElapsed.Width = 90;
            this.colWatchDetail.Text = "Status";
            this.colWatchDetail.Width = 260;

            this.btnStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnStop.Enabled = false;
            this.btnStop.Location = new System.Drawing.Point(12, 512);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(120, 27);
            this.btnStop.TabIndex = 5;
            this.btnStop.Text = "Stop watching";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);

            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.Location = new System.Drawing.Point(145, 517);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(743, 20);

            this.tmrTick.Interval = 1000;
            this.tmrTick.Tick += new System.EventHandler(this.tmrTick_Tick);

            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(900, 550);
            this.Controls.Add(this.lblWindows);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.lvWindows);
            this.Controls.Add(this.lblRecipients);
            this.Controls.Add(this.txtRecipients);
            this.Controls.Add(this.btnWatch);
            this.Controls.Add(this.lblHint);
            this.Controls.Add(this.lblWatching);
            this.Controls.Add(this.lvWatches);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.lblStatus);
            this.Name = "frmSsmsWatch";
            this.Text = "SSMS Query Watch";
            this.Load += new System.EventHandler(this.frmSsmsWatch_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmSsmsWatch_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
