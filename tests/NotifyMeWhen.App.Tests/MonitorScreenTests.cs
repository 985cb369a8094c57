/*
 * Drives the app's WinForms screens on the shared UI thread from Ui. The ping monitor test opens
 * the screen through frmMain's menu, fills it with a host containing a space and clicks Save, then
 * reads the message box's text by reflection and checks that no handler threw. The cron builder
 * tests build frmCronBuilder from an expression and compare its Expression with what went in.
 */
using System.Reflection;
using NotifyMeWhen;

namespace NotifyMeWhen.App.Tests;

/// <summary>The ping monitor screen's refusal and the cron builder's round trip.</summary>
[Collection("UI")]
public class MonitorScreenTests
{
    [Fact]
    public void Ping_monitor_refuses_an_empty_host_with_the_validator_message()
    {
        using var service = new FakeService();
        // Drains errors left by earlier tests so the check at the end sees only this one's.
        Ui.TakeErrors();
        // Opened as the user opens it: File > Ping Monitor in frmMain.
        var main = Ui.Invoke(() => { var m = new frmMain(); m.Show(); return m; });
        var form = Ui.Invoke(() =>
        {
            main.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>())
                .Single(i => i.Name == "pingMonitorToolStripMenuItem").PerformClick();
            return main.MdiChildren.OfType<frmPingMonitor>().Single();
        });
        try
        {
            Ui.Invoke(() =>
            {
                form.Controls.Find("txtName", true)[0].Text = "no host";
                form.Controls.Find("txtRecipients", true)[0].Text = "ops@example.com";
                var save = (Button)form.Controls.Find("btnSave", true)[0];
                // The message box is modal: the click runs after this call returns.
                form.BeginInvoke(new Action(save.PerformClick));
            });
            Form? box = null;
            // The box is any other open form with the screen's caption; WaitFor polls every 100 ms
            // for up to 10 seconds.
            Assert.True(Ui.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Text == "Ping Monitor" && f.GetType() != typeof(frmPingMonitor))) != null,
                TimeSpan.FromSeconds(10)), "no message box");
            // Mono's message box keeps its text in this field.
            var text = Ui.Invoke(() => (string)box!.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(box)!);
            // Closed before the asserts so a failing assert does not leave a modal box blocking
            // the shared thread.
            Ui.Invoke(() => box!.Close());

            Assert.Equal("Host must be a host name or IP address (letters, digits, '.', '-', '_', ':'; no spaces).", text);
            Assert.Empty(Ui.TakeErrors());
        }
        finally
        {
            // Closing frmMain also closes its MDI child, so the next test starts with no windows
            // open.
            Ui.Invoke(() => { main.Close(); main.Dispose(); });
        }
    }

    /// <summary>A schedule the builder makes is read back into its choices and built again unchanged.</summary>
    [Theory]
    [InlineData("0 0/15 * * * ?")]
    [InlineData("0 45 * * * ?")]
    [InlineData("0 30 7 * * ?")]
    [InlineData("0 0 7 ? * MON,WED,FRI")]
    [InlineData("0 0 6 31 * ?")]
    [InlineData("")]
    public void Cron_builder_reads_back_what_it_builds(string cron)
    {
        var built = Ui.Invoke(() => { using var dlg = new frmCronBuilder(cron); return dlg.Expression; });
        // An empty expression comes back as the builder's default choices, "0 0 7 ? * MON".
        Assert.Equal(cron.Length == 0 ? "0 0 7 ? * MON" : cron, built);
    }

    [Fact]
    public void Cron_builder_keeps_a_text_it_cannot_show_until_a_choice_changes()
    {
        var (kept, changed) = Ui.Invoke(() =>
        {
            using var dlg = new frmCronBuilder("0 0 7 L * ?");
            var before = dlg.Expression;
            ((ComboBox)dlg.Controls.Find("cboRepeat", true)[0]).SelectedIndex = 2;
            return (before, dlg.Expression);
        });
        // "L" in the day field is kept as given; once the repeat choice changes, the text is
        // rebuilt from the choices and becomes 07:00 every day.
        Assert.Equal(("0 0 7 L * ?", "0 0 7 * * ?"), (kept, changed));
    }
}
