namespace NotifyMeWhen;

/// <summary>
/// Help → About: the product name, the version this program runs and the license state the
/// service last reported, as the main window already knows them.
/// </summary>
public partial class frmAbout : Form
{
    public frmAbout(string version, string licenseText)
    {
        InitializeComponent();

        lblVersion.Text = "Version " + version;
        lblLicense.Text = "License: " + licenseText;
    }

    private void cmdClose_Click(object sender, EventArgs e) => Close();
}
