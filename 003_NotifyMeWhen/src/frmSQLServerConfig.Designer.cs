namespace NotifyMeWhen
{
    partial class frmSQLServerConfig
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.txtConfigurationName = new System.Windows.Forms.TextBox();
            this.txtSQLServerName = new System.Windows.Forms.TextBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblConfigurationName = new System.Windows.Forms.Label();
            this.gboxAuthentication = new System.Windows.Forms.GroupBox();
            this.rbtnWindowsAuth = new System.Windows.Forms.RadioButton();
            this.rbtnSQLAuth = new System.Windows.Forms.RadioButton();
            this.lblAuthType = new System.Windows.Forms.Label();
            this.lblSQLServerName = new System.Windows.Forms.Label();
            this.lblPassword = new System.Windows.Forms.Label();
            this.lblUserName = new System.Windows.Forms.Label();
            this.cmdTestConnection = new System.Windows.Forms.Button();
            this.cboSavedConfigNames = new System.Windows.Forms.ComboBox();
            this.cmdEdit = new System.Windows.Forms.Button();
            this.lblSaveConfigNames = new System.Windows.Forms.Label();
            this.cmdNew = new System.Windows.Forms.Button();
            this.cmdSave = new System.Windows.Forms.Button();
            this.txtTestResults = new System.Windows.Forms.TextBox();
            this.lblDomainName = new System.Windows.Forms.Label();
            this.txtDomain = new System.Windows.Forms.TextBox();
            this.gboxAuthentication.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtConfigurationName
            // 
            this.txtConfigurationName.Enabled = false;
            this.txtConfigurationName.Location = new System.Drawing.Point(226, 54);
            this.txtConfigurationName.Name = "txtConfigurationName";
            this.txtConfigurationName.Size = new System.Drawing.Size(380, 23);
            this.txtConfigurationName.TabIndex = 10;
            // 
            // txtSQLServerName
            // 
            this.txtSQLServerName.Enabled = false;
            this.txtSQLServerName.Location = new System.Drawing.Point(226, 82);
            this.txtSQLServerName.Name = "txtSQLServerName";
            this.txtSQLServerName.Size = new System.Drawing.Size(380, 23);
            this.txtSQLServerName.TabIndex = 20;
            // 
            // txtPassword
            // 
            this.txtPassword.Enabled = false;
            this.txtPassword.Location = new System.Drawing.Point(226, 238);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(380, 23);
            this.txtPassword.TabIndex = 70;
            // 
            // txtUsername
            // 
            this.txtUsername.Enabled = false;
            this.txtUsername.Location = new System.Drawing.Point(226, 211);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(380, 23);
            this.txtUsername.TabIndex = 60;
            // 
            // lblConfigurationName
            // 
            this.lblConfigurationName.AutoSize = true;
            this.lblConfigurationName.Location = new System.Drawing.Point(101, 57);
            this.lblConfigurationName.Name = "lblConfigurationName";
            this.lblConfigurationName.Size = new System.Drawing.Size(119, 15);
            this.lblConfigurationName.TabIndex = 4;
            this.lblConfigurationName.Text = "Configuration Name:";
            // 
            // gboxAuthentication
            // 
            this.gboxAuthentication.Controls.Add(this.rbtnWindowsAuth);
            this.gboxAuthentication.Controls.Add(this.rbtnSQLAuth);
            this.gboxAuthentication.Enabled = false;
            this.gboxAuthentication.Location = new System.Drawing.Point(226, 111);
            this.gboxAuthentication.Name = "gboxAuthentication";
            this.gboxAuthentication.Size = new System.Drawing.Size(175, 69);
            this.gboxAuthentication.TabIndex = 5;
            this.gboxAuthentication.TabStop = false;
            // 
            // rbtnWindowsAuth
            // 
            this.rbtnWindowsAuth.AutoSize = true;
            this.rbtnWindowsAuth.Location = new System.Drawing.Point(8, 42);
            this.rbtnWindowsAuth.Name = "rbtnWindowsAuth";
            this.rbtnWindowsAuth.Size = new System.Drawing.Size(156, 19);
            this.rbtnWindowsAuth.TabIndex = 40;
            this.rbtnWindowsAuth.Text = "Windows Authentication";
            this.rbtnWindowsAuth.UseVisualStyleBackColor = true;
            // 
            // rbtnSQLAuth
            // 
            this.rbtnSQLAuth.AutoSize = true;
            this.rbtnSQLAuth.Checked = true;
            this.rbtnSQLAuth.Location = new System.Drawing.Point(8, 17);
            this.rbtnSQLAuth.Name = "rbtnSQLAuth";
            this.rbtnSQLAuth.Size = new System.Drawing.Size(128, 19);
            this.rbtnSQLAuth.TabIndex = 30;
            this.rbtnSQLAuth.TabStop = true;
            this.rbtnSQLAuth.Text = "SQL Authentication";
            this.rbtnSQLAuth.UseVisualStyleBackColor = true;
            // 
            // lblAuthType
            // 
            this.lblAuthType.AutoSize = true;
            this.lblAuthType.Location = new System.Drawing.Point(103, 119);
            this.lblAuthType.Name = "lblAuthType";
            this.lblAuthType.Size = new System.Drawing.Size(117, 15);
            this.lblAuthType.TabIndex = 6;
            this.lblAuthType.Text = "Authentication Type:";
            // 
            // lblSQLServerName
            // 
            this.lblSQLServerName.AutoSize = true;
            this.lblSQLServerName.Location = new System.Drawing.Point(119, 85);
            this.lblSQLServerName.Name = "lblSQLServerName";
            this.lblSQLServerName.Size = new System.Drawing.Size(101, 15);
            this.lblSQLServerName.TabIndex = 7;
            this.lblSQLServerName.Text = "SQL Server Name:";
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(160, 241);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(60, 15);
            this.lblPassword.TabIndex = 9;
            this.lblPassword.Text = "Password:";
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new System.Drawing.Point(145, 214);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(75, 15);
            this.lblUserName.TabIndex = 8;
            this.lblUserName.Text = "Login Name:";
            // 
            // cmdTestConnection
            // 
            this.cmdTestConnection.Enabled = false;
            this.cmdTestConnection.Location = new System.Drawing.Point(230, 274);
            this.cmdTestConnection.Name = "cmdTestConnection";
            this.cmdTestConnection.Size = new System.Drawing.Size(135, 23);
            this.cmdTestConnection.TabIndex = 80;
            this.cmdTestConnection.Text = "Test Connection";
            this.cmdTestConnection.UseVisualStyleBackColor = true;
            this.cmdTestConnection.Click += new System.EventHandler(this.cmdTestConnection_Click);
            // 
            // cboSavedConfigNames
            // 
            this.cboSavedConfigNames.FormattingEnabled = true;
            this.cboSavedConfigNames.Location = new System.Drawing.Point(226, 10);
            this.cboSavedConfigNames.Name = "cboSavedConfigNames";
            this.cboSavedConfigNames.Size = new System.Drawing.Size(380, 23);
            this.cboSavedConfigNames.TabIndex = 1;
            this.cboSavedConfigNames.SelectedIndexChanged += new System.EventHandler(this.cboSavedConfigNames_SelectedIndexChanged);
            // 
            // cmdEdit
            // 
            this.cmdEdit.Location = new System.Drawing.Point(610, 10);
            this.cmdEdit.Name = "cmdEdit";
            this.cmdEdit.Size = new System.Drawing.Size(75, 23);
            this.cmdEdit.TabIndex = 12;
            this.cmdEdit.Text = "Edit";
            this.cmdEdit.UseVisualStyleBackColor = true;
            this.cmdEdit.Click += new System.EventHandler(this.cmdEdit_Click);
            // 
            // lblSaveConfigNames
            // 
            this.lblSaveConfigNames.AutoSize = true;
            this.lblSaveConfigNames.Location = new System.Drawing.Point(101, 14);
            this.lblSaveConfigNames.Name = "lblSaveConfigNames";
            this.lblSaveConfigNames.Size = new System.Drawing.Size(119, 15);
            this.lblSaveConfigNames.TabIndex = 13;
            this.lblSaveConfigNames.Text = "Configuration Name:";
            // 
            // cmdNew
            // 
            this.cmdNew.Location = new System.Drawing.Point(12, 9);
            this.cmdNew.Name = "cmdNew";
            this.cmdNew.Size = new System.Drawing.Size(75, 23);
            this.cmdNew.TabIndex = 14;
            this.cmdNew.Text = "New";
            this.cmdNew.UseVisualStyleBackColor = true;
            this.cmdNew.Click += new System.EventHandler(this.cmdNew_Click);
            // 
            // cmdSave
            // 
            this.cmdSave.Enabled = false;
            this.cmdSave.Location = new System.Drawing.Point(413, 274);
            this.cmdSave.Name = "cmdSave";
            this.cmdSave.Size = new System.Drawing.Size(135, 23);
            this.cmdSave.TabIndex = 90;
            this.cmdSave.Text = "Save Connection";
            this.cmdSave.UseVisualStyleBackColor = true;
            this.cmdSave.Click += new System.EventHandler(this.cmdSave_Click);
            // 
            // txtTestResults
            // 
            this.txtTestResults.Enabled = false;
            this.txtTestResults.Location = new System.Drawing.Point(12, 301);
            this.txtTestResults.Multiline = true;
            this.txtTestResults.Name = "txtTestResults";
            this.txtTestResults.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtTestResults.Size = new System.Drawing.Size(776, 137);
            this.txtTestResults.TabIndex = 16;
            // 
            // lblDomainName
            // 
            this.lblDomainName.AutoSize = true;
            this.lblDomainName.Location = new System.Drawing.Point(133, 186);
            this.lblDomainName.Name = "lblDomainName";
            this.lblDomainName.Size = new System.Drawing.Size(87, 15);
            this.lblDomainName.TabIndex = 18;
            this.lblDomainName.Text = "Domain Name:";
            // 
            // txtDomain
            // 
            this.txtDomain.Enabled = false;
            this.txtDomain.Location = new System.Drawing.Point(226, 183);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new System.Drawing.Size(380, 23);
            this.txtDomain.TabIndex = 50;
            // 
            // frmSQLServerConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.lblDomainName);
            this.Controls.Add(this.txtDomain);
            this.Controls.Add(this.txtTestResults);
            this.Controls.Add(this.cmdSave);
            this.Controls.Add(this.cmdNew);
            this.Controls.Add(this.lblSaveConfigNames);
            this.Controls.Add(this.cmdEdit);
            this.Controls.Add(this.cboSavedConfigNames);
            this.Controls.Add(this.cmdTestConnection);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblUserName);
            this.Controls.Add(this.lblSQLServerName);
            this.Controls.Add(this.lblAuthType);
            this.Controls.Add(this.gboxAuthentication);
            this.Controls.Add(this.lblConfigurationName);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.txtSQLServerName);
            this.Controls.Add(this.txtConfigurationName);
            this.Name = "frmSQLServerConfig";
            this.Text = "SQL Server Configurations";
            this.Load += new System.EventHandler(this.frmSQLServerConfig_Load);
            this.gboxAuthentication.ResumeLayout(false);
            this.gboxAuthentication.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TextBox txtConfigurationName;
        private System.Windows.Forms.TextBox txtSQLServerName;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label lblConfigurationName;
        private System.Windows.Forms.GroupBox gboxAuthentication;
        private System.Windows.Forms.RadioButton rbtnWindowsAuth;
        private System.Windows.Forms.RadioButton rbtnSQLAuth;
        private System.Windows.Forms.Label lblAuthType;
        private System.Windows.Forms.Label lblSQLServerName;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.Label lblUserName;
        private System.Windows.Forms.Button cmdTestConnection;
        private System.Windows.Forms.ComboBox cboSavedConfigNames;
        private System.Windows.Forms.Button cmdEdit;
        private System.Windows.Forms.Label lblSaveConfigNames;
        private System.Windows.Forms.Button cmdNew;
        private System.Windows.Forms.Button cmdSave;
        private System.Windows.Forms.TextBox txtTestResults;
        private System.Windows.Forms.Label lblDomainName;
        private System.Windows.Forms.TextBox txtDomain;
    }
}
