/*
 * Form for defining a check; when it loads, it fills the saved-configuration combo box through the
 * SQL Server configuration helper.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using NotifyMeWhen.UI;

namespace NotifyMeWhen
{
    public partial class frmWhenConfig : Form
    {
        public frmWhenConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// async void matches the Load event signature; awaiting keeps the UI thread free while
        /// configurations load.
        /// </summary>
        private async void frmWhenConfig_Load(object sender, EventArgs e)
        {
            await this.LoadSQLServerConfigurations();
        }
        private async Task LoadSQLServerConfigurations()
        {
            await SQLServerConfigUIHelper.LoadConfigurationsIntoComboBoxAsync(
                this.cboSavedConfigNames,
                true,
                true);
        }
    }
}
