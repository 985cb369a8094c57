namespace NotifyMeWhen
{
    partial class frmWhenConfig
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Label lblSaveConfigNames;
        private ComboBox cboSavedConfigNames;
        private GroupBox gboxCheckType;
        private Label lblCheckType;
        private RadioButton rbtnQuery;
        private RadioButton rbtn;
        private TextBox textBox1;
        private Label lblDefinition;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            lblSaveConfigNames = new Label();
            cboSavedConfigNames = new ComboBox();
            gboxCheckType = new GroupBox();
            rbtnQuery = new RadioButton();
            rbtn = new RadioButton();
            lblCheckType = new Label();
            textBox1 = new TextBox();
            lblDefinition = new Label();
            gboxCheckType.SuspendLayout();
            SuspendLayout();

            lblSaveConfigNames.AutoSize = true;
            lblSaveConfigNames.Location = new Point(5, 16);
            lblSaveConfigNames.Name = "lblSaveConfigNames";
            lblSaveConfigNames.Size = new Size(119, 15);
            lblSaveConfigNames.TabIndex = 15;
            lblSaveConfigNames.Text = "Configuration Name:";

            cboSavedConfigNames.FormattingEnabled = true;
            cboSavedConfigNames.Location = new Point(130, 12);
            cboSavedConfigNames.Name = "cboSavedConfigNames";
            cboSavedConfigNames.Size = new Size(380, 23);
            cboSavedConfigNames.TabIndex = 14;

            gboxCheckType.Controls.Add(rbtnQuery);
            gboxCheckType.Controls.Add(rbtn);
            gboxCheckType.Location = new Point(130, 41);
            gboxCheckType.Name = "gboxCheckType";
            gboxCheckType.Size = new Size(621, 69);
            gboxCheckType.TabIndex = 16;
            gboxCheckType.TabStop = false;

            rbtnQuery.AutoSize = true;
            rbtnQuery.Location = new Point(7, 39);
            rbtnQuery.Name = "rbtnQuery";
            rbtnQuery.Size = new Size(57, 19);
            rbtnQuery.TabIndex = 1;
            rbtnQuery.TabStop = true;
            rbtnQuery.Text = "Query";
            rbtnQuery.UseVisualStyleBackColor = true;

            rbtn.AutoSize = true;
            rbtn.Location = new Point(7, 14);
            rbtn.Name = "rbtn";
            rbtn.Size = new Size(102, 19);
            rbtn.TabIndex = 0;
            rbtn.TabStop = true;
            rbtn.Text = "Custom Query";
            rbtn.UseVisualStyleBackColor = true;

            lblCheckType.AutoSize = true;
            lblCheckType.Location = new Point(53, 74);
            lblCheckType.Name = "lblCheckType";
            lblCheckType.Size = new Size(71, 15);
            lblCheckType.TabIndex = 17;
            lblCheckType.Text = "Check Type:";

            textBox1.Location = new Point(131, 119);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ScrollBars = ScrollBars.Both;
            textBox1.Size = new Size(620, 291);
            textBox1.TabIndex = 18;

            lblDefinition.AutoSize = true;
            lblDefinition.Location = new Point(62, 119);
            lblDefinition.Name = "lblDefinition";
            lblDefinition.Size = new Size(62, 15);
            lblDefinition.TabIndex = 19;
            lblDefinition.Text = "Definition:";

            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(lblDefinition);
            Controls.Add(textBox1);
            Controls.Add(lblCheckType);
            Controls.Add(gboxCheckType);
            Controls.Add(lblSaveConfigNames);
            Controls.Add(cboSavedConfigNames);
            Name = "frmWhenConfig";
            Text = "When Config";
            Load += frmWhenConfig_Load;
            gboxCheckType.ResumeLayout(false);
            gboxCheckType.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
