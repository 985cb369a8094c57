using System.Drawing;
using System.Windows.Forms;

namespace NotifyMeWhen;

partial class frmReportRunLog {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
            }

        base.Dispose(disposing);
        }

    #region Windows Form Designer generated code

    private void InitializeComponent() {
      lvRuns = new ListView();
      colWhen = new ColumnHeader { Text = "Started", Width = 125 };
      colOutcome = new ColumnHeader { Text = "Outcome", Width = 90 };
      colRows = new ColumnHeader { Text = "Rows", Width = 60 };
      colFile = new ColumnHeader { Text = "File", Width = 180 };
      colDeliveries = new ColumnHeader { Text = "Sent", Width = 180 };
      colError = new ColumnHeader { Text = "Error", Width = 250 };
      pnlBottom = new FlowLayoutPanel();
      btnClose = new Button();
      btnRefresh = new Button();
      lblStatus = new Label();
      pnlBottom.SuspendLayout();
      SuspendLayout();
      // 
      // lvRuns
      // 
      lvRuns.Columns.AddRange(new ColumnHeader[] { colWhen, colOutcome, colRows, colFile, colDeliveries, colError });
      lvRuns.Dock = DockStyle.Fill;
      lvRuns.FullRowSelect = true;
      lvRuns.HideSelection = false;
      lvRuns.MultiSelect = false;
      lvRuns.Name = "lvRuns";
      lvRuns.TabIndex = 0;
      lvRuns.UseCompatibleStateImageBehavior = false;
      lvRuns.View = View.Details;
      // 
      // pnlBottom
      // 
      pnlBottom.AutoSize = true;
      pnlBottom.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      pnlBottom.Controls.Add(btnClose);
      pnlBottom.Controls.Add(btnRefresh);
      pnlBottom.Controls.Add(lblStatus);
      pnlBottom.Dock = DockStyle.Bottom;
      pnlBottom.FlowDirection = FlowDirection.RightToLeft;
      pnlBottom.Name = "pnlBottom";
      pnlBottom.Padding = new Padding(6);
      pnlBottom.TabIndex = 1;
      // 
      // btnClose
      // 
      btnClose.AutoSize = true;
      btnClose.DialogResult = DialogResult.Cancel;
      btnClose.MinimumSize = new Size(90, 28);
      btnClose.Name = "btnClose";
      btnClose.TabIndex = 1;
      btnClose.Text = "Close";
      btnClose.UseVisualStyleBackColor = true;
      // 
      // btnRefresh
      // 
      btnRefresh.AutoSize = true;
      btnRefresh.MinimumSize = new Size(90, 28);
      btnRefresh.Name = "btnRefresh";
      btnRefresh.TabIndex = 0;
      btnRefresh.Text = "Refresh";
      btnRefresh.UseVisualStyleBackColor = true;
      btnRefresh.Click += btnRefresh_Click;
      // 
      // lblStatus
      // 
      lblStatus.AutoSize = true;
      lblStatus.Margin = new Padding(3, 8, 12, 3);
      lblStatus.Name = "lblStatus";
      // 
      // frmReportRunLog
      // 
      AutoScaleDimensions = new SizeF(7F, 15F);
      AutoScaleMode = AutoScaleMode.Font;
      CancelButton = btnClose;
      ClientSize = new Size(900, 420);
      Controls.Add(lvRuns);
      Controls.Add(pnlBottom);
      MinimizeBox = false;
      MinimumSize = new Size(500, 240);
      Name = "frmReportRunLog";
      Padding = new Padding(6, 6, 6, 0);
      ShowIcon = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      Text = "Run log";
      Load += frmReportRunLog_Load;
      pnlBottom.ResumeLayout(false);
      pnlBottom.PerformLayout();
      ResumeLayout(false);
      PerformLayout();
      }

    #endregion

    private ListView lvRuns;
    private ColumnHeader colWhen;
    private ColumnHeader colOutcome;
    private ColumnHeader colRows;
    private ColumnHeader colFile;
    private ColumnHeader colDeliveries;
    private ColumnHeader colError;
    private FlowLayoutPanel pnlBottom;
    private Button btnClose;
    private Button btnRefresh;
    private Label lblStatus;
}
