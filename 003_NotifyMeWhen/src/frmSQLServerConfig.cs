/*
 * Provides a form to create, edit, test and save SQL Server connection configurations. On load it
 * clears and locks the inputs, then fills the saved-configuration combo box. Picking a
 * SQLServerConfiguration entry copies its fields into the inputs and keeps its Id in configID. New
 * and Edit unlock the inputs and set new_Edit, which Save passes to the service as the is-new
 * flag; a successful save clears, relocks and reloads the list. Test Connection builds a
 * configuration from the current inputs and shows the outcome in the results box.
 */
using NotifyMeWhen.Models;
using NotifyMeWhen.Services;
using NotifyMeWhen.UI;
using SOLMEVIO.Tools;
using System;
using System.Windows.Forms;

namespace NotifyMeWhen
{
    public partial class frmSQLServerConfig : Form
    {
        /// <summary>
        /// Mode flag: "new" after New, "edit" after Edit, and empty after a successful save. Save
        /// passes true as the is-new argument only when this is exactly "new".
        /// </summary>
        private string new_Edit = "";
        /// <summary>
        /// Id of the configuration last picked in the combo box. ClearForm empties it, and Save
        /// then generates a fresh GUID instead of reusing an Id.
        /// </summary>
        private string configID = "";

        public frmSQLServerConfig()
        {
            InitializeComponent();
        }

        private void cmdNew_Click(object sender, EventArgs e)
        {
            new_Edit = "new";
            // Clearing before unlocking also resets configID, so a new entry never reuses the Id
            // of the entry picked earlier.
            ClearForm();
            LockForm(false);
        }

        private void cmdEdit_Click(object sender, EventArgs e)
        {
            // Fields and configID stay as the combo selection set them, so saving after Edit keeps
            // that entry's Id.
            new_Edit = "edit";
            LockForm(false);
        }

        private async void cmdSave_Click(object sender, EventArgs e)
        {
            try
            {
                // Id falls back to a new GUID when configID is blank. AuthType is "Windows" only
                // when that radio button is checked and "SQL" otherwise.
                if (await SQLServerConfigurationService.SaveConfigurationAsync(new SQLServerConfiguration()
                {
                    Id = string.IsNullOrWhiteSpace(configID) ? Guid.NewGuid().ToString() : configID,
                    ConfigName = this.txtConfigurationName.Text,
                    SQLServerName = this.txtSQLServerName.Text,
                    AuthType = this.rbtnWindowsAuth.Checked == true ? "Windows" : "SQL",
                    Domain = this.txtDomain.Text,
                    LoginName = this.txtUsername.Text,
                    Password = this.txtPassword.Text
                }, new_Edit == "new"))
                {
                    _ = MessageBoxTimed.Show("Configuration saved successfully.", "Success", 2500, MessageBoxButtons.OK, MessageBoxIcon.Information, DialogResult.None, false);
                    new_Edit = "";
                    ClearForm(true);
                    LockForm(true);
                    // Ensure the new save appears in the list
                    await LoadSQLServerConfigurations();
                }
                else { _ = MessageBoxTimed.Show("Configuration save FAILED.", "Failure", 2500, MessageBoxButtons.OK, MessageBoxIcon.Error, DialogResult.None, false); }
            }
            catch (ApplicationException ex)
            {
                // Only ApplicationException is handled here: it is logged and its message is shown
                // for three seconds.
                Serilog.Log.Error(ex, "Failed to save configuration");
                _ = MessageBoxTimed.Show(ex.Message, "Error", 3000, MessageBoxButtons.OK, MessageBoxIcon.Error, DialogResult.None, false);
            }
        }

        /// <summary>
        /// Empties every text input and configID and checks Windows Authentication, even though the
        /// designer starts with SQL Authentication checked.
        /// </summary>
        private void ClearForm(bool Lock = false)
        {
            this.txtConfigurationName.Text = this.txtSQLServerName.Text = this.txtUsername.Text = this.txtPassword.Text = this.txtDomain.Text = string.Empty;
            this.configID = string.Empty;
            this.rbtnWindowsAuth.Checked = true;
        }

        /// <summary>
        /// True disables the text inputs, the authentication group and its radio buttons, and the
        /// Test and Save buttons; false enables them all. New, Edit and the combo box stay enabled
        /// either way.
        /// </summary>
        private void LockForm(bool Lock = false)
        {
            if (Lock)
            {
                this.txtConfigurationName.Enabled = this.txtSQLServerName.Enabled = this.txtUsername.Enabled = this.txtPassword.Enabled =
                this.gboxAuthentication.Enabled = this.txtDomain.Enabled = this.rbtnWindowsAuth.Enabled = this.rbtnSQLAuth.Enabled = false;
                this.cmdTestConnection.Enabled = this.cmdSave.Enabled = !Lock;
            }
            else
            {
                this.txtConfigurationName.Enabled = this.txtSQLServerName.Enabled = this.txtUsername.Enabled = this.txtPassword.Enabled =
                this.gboxAuthentication.Enabled = this.txtDomain.Enabled = this.rbtnWindowsAuth.Enabled = this.rbtnSQLAuth.Enabled = true;
                this.cmdTestConnection.Enabled = this.cmdSave.Enabled = !Lock;
            }
        }

        private async void cmdTestConnection_Click(object sender, EventArgs e)
        {
            try
            {
                // Built from the current inputs with no Id set; testing does not save anything.
                var config = new SQLServerConfiguration()
                {
                    ConfigName = this.txtConfigurationName.Text,
                    SQLServerName = this.txtSQLServerName.Text,
                    AuthType = this.rbtnWindowsAuth.Checked == true ? "Windows" : "SQL",
                    LoginName = this.txtUsername.Text,
                    Password = this.txtPassword.Text,
                    Domain = this.txtDomain.Text
                };

                // The service returns a success flag together with an error message.
                var (testSuccess, errMsg) = await SQLServerConfigurationService.TestConnectionAsync(config);

                if (testSuccess == true)
                {
                    _ = MessageBoxTimed.Show("Test completed successfully.", "Success", 2500, MessageBoxButtons.OK, MessageBoxIcon.Information, DialogResult.None, false);
                    this.txtTestResults.Text = "Connection successful!";
                }
                else
                {
                    // A null error message is shown as "Unknown error".
                    this.txtTestResults.Text = errMsg ?? "Unknown error";
                    _ = MessageBoxTimed.Show("Test FAILED.", "Failure", 2500, MessageBoxButtons.OK, MessageBoxIcon.Error, DialogResult.None, false);
                }
            }
            catch (ApplicationException ex)
            {
                Serilog.Log.Error(ex, "Failed to test connection");
                _ = MessageBoxTimed.Show(ex.Message, "Error", 3000, MessageBoxButtons.OK, MessageBoxIcon.Error, DialogResult.None, false);
            }
        }

        private async void frmSQLServerConfig_Load(object sender, EventArgs e)
        {
            // Start empty and locked until the user picks New or Edit.
            ClearForm(true);
            LockForm(true);

            await LoadSQLServerConfigurations();
        }

        private async System.Threading.Tasks.Task LoadSQLServerConfigurations()
        {
            // The helper fills the combo box, selects the first entry and shows any error messages
            // itself.
            await SQLServerConfigUIHelper.LoadConfigurationsIntoComboBoxAsync(cboSavedConfigNames,
                selectFirst: true,
                showErrorMessages: true
            );
        }

        private void cboSavedConfigNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Runs only when the selected item is a SQLServerConfiguration; with no selection or
            // any other item, the fields stay unchanged.
            if (cboSavedConfigNames.SelectedItem is SQLServerConfiguration config)
            {
                this.configID = config.Id;
                this.txtConfigurationName.Text = config.ConfigName;
                this.txtSQLServerName.Text = config.SQLServerName;
                this.txtDomain.Text = config.Domain;
                this.txtUsername.Text = config.LoginName;
                this.txtPassword.Text = config.Password;

                // Matches "Windows" case-insensitively, so "windows" also checks Windows
                // Authentication; any other value, such as "SQL", checks SQL Authentication.
                if (config.AuthType.Equals("Windows", StringComparison.OrdinalIgnoreCase)) { this.rbtnWindowsAuth.Checked = true; }
                else { this.rbtnSQLAuth.Checked = true; }
            }
        }
    }
}
