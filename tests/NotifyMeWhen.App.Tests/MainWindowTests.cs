using NotifyMeWhen;

namespace NotifyMeWhen.App.Tests;

[Collection("UI")]
public class MainWindowTests
{
    private static ToolStripItem Item(Form main, string name) => All(main.MainMenuStrip.Items).Single(i => i.Name == name);

    private static IEnumerable<ToolStripItem> All(ToolStripItemCollection items) =>
        items.Cast<ToolStripItem>().SelectMany(i => i is ToolStripMenuItem m ? All(m.DropDownItems).Prepend(i) : [i]);

    private static Form Open()
    {
        Ui.TakeErrors();
        return Ui.Invoke(() => { var main = new frmMain(); main.Show(); return (Form)main; });
    }

    private static void Close(Form main) => Ui.Invoke(() => { main.Close(); main.Dispose(); });

    [Fact]
    public void FrmMain_lays_out_its_menus_and_shows_the_service_it_found()
    {
        using var service = new FakeService();
        var main = Open();
        try
        {
            var status = Ui.Invoke(() => main.Controls.OfType<StatusStrip>().Single().Items["lblLicense"]!);
            // "License: ..." only appears once the service found through discovery has answered.
            Assert.True(Ui.WaitFor(() => status.Text.Length > 0, TimeSpan.FromSeconds(20)), "the status bar never showed the service's answer");
            Assert.StartsWith("License: ", Ui.Invoke(() => status.Text));
            var menus = Ui.Invoke(() => main.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => (i.Text, i.Bounds.Width)).ToList());
            Assert.Equal(new[] { "File", "&Window", "&Help" }, menus.Select(m => m.Text));
            Assert.All(menus, m => Assert.True(m.Width > 0, m.Text + " has no width"));
            Assert.Empty(Ui.TakeErrors());
        }
        finally
        {
            Close(main);
        }
    }

    [Theory]
    [InlineData("sQLServerToolStripMenuItem", "NotifyMeWhen.frmSQLServerConfig")]
    [InlineData("whenConfigToolStripMenuItem", "NotifyMeWhen.frmWhenConfig")]
    [InlineData("ssmsWatchToolStripMenuItem", "NotifyMeWhen.frmSsmsWatch")]
    [InlineData("startStopWatchToolStripMenuItem", "NotifyMeWhen.frmStartStopWatch")]
    [InlineData("watchesToolStripMenuItem", "NotifyMeWhen.frmWatches")]
    [InlineData("deliverySettingsToolStripMenuItem", "NotifyMeWhen.frmDeliverySettings")]
    [InlineData("licenseToolStripMenuItem", "NotifyMeWhen.frmLicense")]
    [InlineData("updatesToolStripMenuItem", "NotifyMeWhen.frmUpdates")]
    public void Menu_entry_opens_its_window(string menuItem, string form)
    {
        using var service = new FakeService();
        var main = Open();
        try
        {
            Ui.Invoke(() => Item(main, menuItem).PerformClick());
            // the window's Load and its first calls to the service
            Thread.Sleep(1500);
            Assert.Contains(form, Ui.Invoke(() => main.MdiChildren.Select(c => c.GetType().FullName).ToList()));
            Assert.Empty(Ui.TakeErrors());
        }
        finally
        {
            Close(main);
        }
    }

    /// <summary>The app's start keeps the forms at the size they were laid out for, so under Mono a 23-pixel button keeps room to draw its label.</summary>
    [Fact]
    public void Sql_server_screen_buttons_keep_their_designed_height()
    {
        using var service = new FakeService();
        var main = Open();
        try
        {
            Ui.Invoke(() => Item(main, "sQLServerToolStripMenuItem").PerformClick());
            // the window's Load and its first calls to the service
            Thread.Sleep(1500);
            var buttons = Ui.Invoke(() => main.MdiChildren.OfType<frmSQLServerConfig>().Single().Controls.OfType<Button>().Select(b => (b.Text, b.Height)).ToList());
            Assert.Equal(new[] { ("Save Connection", 23), ("New", 23), ("Edit", 23), ("Test Connection", 23) }, buttons);
        }
        finally
        {
            Close(main);
        }
    }
}
