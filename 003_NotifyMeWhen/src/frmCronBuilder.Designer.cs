using System.Drawing;
using System.Windows.Forms;

namespace NotifyMeWhen;

partial class frmCronBuilder {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
            }

        base.Dispose(disposing);
        }

    #region Windows Form Designer generated code

    private void InitializeComponent() {
      lblRepeat = new Label { AutoSize = true, Location = new Point(12, 16), Text = "Run" };
      cboRepeat = new ComboBox();
      lblStep = new Label { AutoSize = true, Location = new Point(12, 50), Text = "Every (minutes)" };
      cboStep = new ComboBox();
      lblTime = new Label { AutoSize = true, Location = new Point(12, 84), Text = "At (hour : minute)" };
      numHour = new NumericUpDown();
      numMinute = new NumericUpDown();
      lblDays = new Label { AutoSize = true, Location = new Point(12, 118), Text = "On" };
      pnlDays = new FlowLayoutPanel();
      lblDay = new Label { AutoSize = true, Location = new Point(12, 156), Text = "Day of the month" };
      numDay = new NumericUpDown();
      lblExpression = new Label { AutoSize = true, Location = new Point(12, 194), Text = "Cron text" };
      txtExpression = new TextBox();
      lblNote = new Label();
      btnOk = new Button();
      btnCancel = new Button();
      ((System.ComponentModel.ISupportInitialize)numHour).BeginInit();
      ((System.ComponentModel.ISupportInitialize)numMinute).BeginInit();
      ((System.ComponentModel.ISupportInitialize)numDay).BeginInit();
      SuspendLayout();
      // 
      // cboRepeat
      // 
      cboRepeat.DropDownStyle = ComboBoxStyle.DropDownList;
      cboRepeat.Items.AddRange(new object[] { "every few minutes", "every hour", "every day", "on these weekdays", "once a month" });
      cboRepeat.Location = new Point(140, 12);
      cboRepeat.Name = "cboRepeat";
      cboRepeat.Size = new Size(200, 23);
      cboRepeat.TabIndex = 0;
      cboRepeat.SelectedIndexChanged += Choice_Changed;
      // 
      // cboStep
      // 
      cboStep.DropDownStyle = ComboBoxStyle.DropDownList;
      cboStep.Location = new Point(140, 46);
      cboStep.Name = "cboStep";
      cboStep.Size = new Size(70, 23);
      cboStep.TabIndex = 1;
      cboStep.SelectedIndexChanged += Choice_Changed;
      // 
      // numHour
      // 
      numHour.Location = new Point(140, 80);
      numHour.Maximum = 23;
      numHour.Name = "numHour";
      numHour.Size = new Size(60, 23);
      numHour.TabIndex = 2;
      numHour.Value = 7;
      numHour.ValueChanged += Choice_Changed;
      // 
      // numMinute
      // 
      numMinute.Location = new Point(210, 80);
      numMinute.Maximum = 59;
      numMinute.Name = "numMinute";
      numMinute.Size = new Size(60, 23);
      numMinute.TabIndex = 3;
      numMinute.ValueChanged += Choice_Changed;
      // 
      // pnlDays
      // 
      pnlDays.Location = new Point(136, 112);
      pnlDays.Name = "pnlDays";
      pnlDays.Size = new Size(420, 32);
      pnlDays.TabIndex = 4;
      // 
      // numDay
      // 
      numDay.Location = new Point(140, 152);
      numDay.Maximum = 31;
      numDay.Minimum = 1;
      numDay.Name = "numDay";
      numDay.Size = new Size(60, 23);
      numDay.TabIndex = 5;
      numDay.Value = 1;
      numDay.ValueChanged += Choice_Changed;
      // 
      // txtExpression
      // 
      txtExpression.Location = new Point(140, 190);
      txtExpression.Name = "txtExpression";
      txtExpression.ReadOnly = true;
      txtExpression.Size = new Size(300, 23);
      txtExpression.TabIndex = 6;
      // 
      // lblNote
      // 
      lblNote.ForeColor = SystemColors.GrayText;
      lblNote.Location = new Point(12, 222);
      lblNote.Name = "lblNote";
      lblNote.Size = new Size(540, 36);
      // 
      // btnOk
      // 
      btnOk.DialogResult = DialogResult.OK;
      btnOk.Location = new Point(366, 264);
      btnOk.Name = "btnOk";
      btnOk.Size = new Size(90, 28);
      btnOk.TabIndex = 7;
      btnOk.Text = "OK";
      btnOk.UseVisualStyleBackColor = true;
      // 
      // btnCancel
      // 
      btnCancel.DialogResult = DialogResult.Cancel;
      btnCancel.Location = new Point(462, 264);
      btnCancel.Name = "btnCancel";
      btnCancel.Size = new Size(90, 28);
      btnCancel.TabIndex = 8;
      btnCancel.Text = "Cancel";
      btnCancel.UseVisualStyleBackColor = true;
      // 
      // frmCronBuilder
      // 
      AcceptButton = btnOk;
      AutoScaleDimensions = new SizeF(7F, 15F);
      AutoScaleMode = AutoScaleMode.Font;
      CancelButton = btnCancel;
      ClientSize = new Size(566, 304);
      Controls.AddRange(new Control[] { lblRepeat, cboRepeat, lblStep, cboStep, lblTime, numHour, numMinute, lblDays, pnlDays,
          lblDay, numDay, lblExpression, txtExpression, lblNote, btnOk, btnCancel });
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      Name = "frmCronBuilder";
      ShowIcon = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      Text = "Build a schedule";
      ((System.ComponentModel.ISupportInitialize)numHour).EndInit();
      ((System.ComponentModel.ISupportInitialize)numMinute).EndInit();
      ((System.ComponentModel.ISupportInitialize)numDay).EndInit();
      ResumeLayout(false);
      PerformLayout();
      }

    #endregion

    private Label lblRepeat;
    private ComboBox cboRepeat;
    private Label lblStep;
    private ComboBox cboStep;
    private Label lblTime;
    private NumericUpDown numHour;
    private NumericUpDown numMinute;
    private Label lblDays;
    private FlowLayoutPanel pnlDays;
    private Label lblDay;
    private NumericUpDown numDay;
    private Label lblExpression;
    private TextBox txtExpression;
    private Label lblNote;
    private Button btnOk;
    private Button btnCancel;
}
