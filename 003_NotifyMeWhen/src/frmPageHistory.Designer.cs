using System.Drawing;
using System.Windows.Forms;
using NotifyMeWhen.UI;

namespace NotifyMeWhen;

partial class frmPageHistory {
    /// <summary>
    ///  Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    ///  Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
            }

        base.Dispose(disposing);
        }

    #region Windows Form Designer generated code

    /// <summary>
    ///  Required method for Designer support - do not modify
    ///  the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      splitMain = new SplitContainer();
      lvChanges = new ListView();
      colWhen = new ColumnHeader();
      colSummary = new ColumnHeader();
      splitText = new SplitContainer();
      lblOld = new Label();
      txtOld = new TextBox();
      lblNew = new Label();
      txtNew = new TextBox();
      pnlBottom = new FlowLayoutPanel();
      btnClose = new Button();
      btnRefresh = new Button();
      lblStatus = new Label();
      ((System.ComponentModel.ISupportInitialize)splitMain).BeginInit();
      splitMain.Panel1.SuspendLayout();
      splitMain.Panel2.SuspendLayout();
      splitMain.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)splitText).BeginInit();
      splitText.Panel1.SuspendLayout();
      splitText.Panel2.SuspendLayout();
      splitText.SuspendLayout();
      pnlBottom.SuspendLayout();
      SuspendLayout();
      // 
      // splitMain
      // 
      splitMain.Dock = DockStyle.Fill;
      splitMain.Name = "splitMain";
      splitMain.Orientation = Orientation.Horizontal;
      // 
      // splitMain.Panel1
      // 
      splitMain.Panel1.Controls.Add(lvChanges);
      splitMain.Panel1MinSize = 60;
      // 
      // splitMain.Panel2
      // 
      splitMain.Panel2.Controls.Add(splitText);
      splitMain.Panel2MinSize = 100;
      splitMain.Size = new System.Drawing.Size(900, 470);
      splitMain.SplitterDistance = 190;
      splitMain.SplitterWidth = 8;
      splitMain.TabIndex = 0;
      // 
      // lvChanges
      // 
      lvChanges.Columns.AddRange(new ColumnHeader[] { colWhen, colSummary });
      lvChanges.Dock = DockStyle.Fill;
      lvChanges.FullRowSelect = true;
      lvChanges.HideSelection = false;
      lvChanges.MultiSelect = false;
      lvChanges.Name = "lvChanges";
      lvChanges.TabIndex = 0;
      lvChanges.UseCompatibleStateImageBehavior = false;
      lvChanges.View = View.Details;
      lvChanges.SelectedIndexChanged += lvChanges_SelectedIndexChanged;
      lvChanges.Resize += lvChanges_Resize;
      // 
      // colWhen
      // 
      colWhen.Text = "Seen";
      colWhen.Width = 125;
      // 
      // colSummary
      // 
      colSummary.Text = "What changed";
      colSummary.Width = 740;
      // 
      // splitText
      // 
      splitText.Dock = DockStyle.Fill;
      splitText.Name = "splitText";
      // 
      // splitText.Panel1
      // 
      splitText.Panel1.Controls.Add(txtOld);
      splitText.Panel1.Controls.Add(lblOld);
      splitText.Panel1MinSize = 100;
      // 
      // splitText.Panel2
      // 
      splitText.Panel2.Controls.Add(txtNew);
      splitText.Panel2.Controls.Add(lblNew);
      splitText.Panel2MinSize = 100;
      splitText.Size = new System.Drawing.Size(900, 272);
      splitText.SplitterDistance = 446;
      splitText.SplitterWidth = 8;
      splitText.TabIndex = 1;
      // 
      // lblOld
      // 
      lblOld.AutoSize = true;
      lblOld.Dock = DockStyle.Top;
      lblOld.Name = "lblOld";
      lblOld.Padding = new Padding(0, 0, 0, 3);
      lblOld.Text = "Before";
      // 
      // txtOld
      // 
      txtOld.Dock = DockStyle.Fill;
      txtOld.Multiline = true;
      txtOld.Name = "txtOld";
      txtOld.ReadOnly = true;
      txtOld.ScrollBars = ScrollBars.Vertical;
      txtOld.TabIndex = 0;
      // 
      // lblNew
      // 
      lblNew.AutoSize = true;
      lblNew.Dock = DockStyle.Top;
      lblNew.Name = "lblNew";
      lblNew.Padding = new Padding(0, 0, 0, 3);
      lblNew.Text = "After";
      // 
      // txtNew
      // 
      txtNew.Dock = DockStyle.Fill;
      txtNew.Multiline = true;
      txtNew.Name = "txtNew";
      txtNew.ReadOnly = true;
      txtNew.ScrollBars = ScrollBars.Vertical;
      txtNew.TabIndex = 1;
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
      pnlBottom.TabIndex = 2;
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
      // frmPageHistory
      // 
      AutoScaleDimensions = new SizeF(7F, 15F);
      AutoScaleMode = AutoScaleMode.Font;
      CancelButton = btnClose;
      ClientSize = new Size(900, 520);
      Controls.Add(splitMain);
      Controls.Add(pnlBottom);
      MinimizeBox = false;
      MinimumSize = new Size(500, 320);
      Name = "frmPageHistory";
      Padding = new Padding(6, 6, 6, 0);
      ShowIcon = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      Text = "History";
      Load += frmPageHistory_Load;
      splitMain.Panel1.ResumeLayout(false);
      splitMain.Panel2.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)splitMain).EndInit();
      splitMain.ResumeLayout(false);
      splitText.Panel1.ResumeLayout(false);
      splitText.Panel1.PerformLayout();
      splitText.Panel2.ResumeLayout(false);
      splitText.Panel2.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)splitText).EndInit();
      splitText.ResumeLayout(false);
      pnlBottom.ResumeLayout(false);
      pnlBottom.PerformLayout();
      ResumeLayout(false);
      PerformLayout();
      }

    #endregion

    private SplitContainer splitMain;
    private ListView lvChanges;
    private ColumnHeader colWhen;
    private ColumnHeader colSummary;
    private SplitContainer splitText;
    private Label lblOld;
    private TextBox txtOld;
    private Label lblNew;
    private TextBox txtNew;
    private FlowLayoutPanel pnlBottom;
    private Button btnClose;
    private Button btnRefresh;
    private Label lblStatus;
}
