using NotifyMeWhen.Ssms;
using NotifyMeWhen.UI;

namespace NotifyMeWhen.App.Tests;

/// <summary>The configuration screens' app side: the licence status and error bodies under the
/// service's names (FakeService answers as the service does), About, Updates and the SSMS watch.</summary>
[Collection("UI")]
public class AppConfigTests
{
    private static Form Open()
    {
        Ui.TakeErrors();
        return Ui.Invoke(() => { var main = new frmMain(); main.Show(); return (Form)main; });
    }

    private static void Click(Form main, string name) => Ui.Invoke(() =>
        main.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).Single(i => i.Name == name).PerformClick());

    private static IEnumerable<string> Texts(Control c) => c.Controls.Cast<Control>().SelectMany(Texts).Prepend(c.Text);

    private static string? ChildText(Form main, string form, string prefix) => Ui.Invoke(() =>
        main.MdiChildren.Where(c => c.GetType().Name == form).SelectMany(Texts).FirstOrDefault(t => t.StartsWith(prefix)));

    [Fact]
    public void Licence_status_shows_in_the_status_bar_and_About()
    {
        using var service = new FakeService();
        var main = Open();
        try
        {
            var status = Ui.Invoke(() => main.Controls.OfType<StatusStrip>().Single().Items["lblLicense"]!);
            Assert.True(Ui.WaitFor(() => status.Text.Length > 0, TimeSpan.FromSeconds(20)), "the status bar never showed the service's answer");
            Assert.Equal("License: Not licensed", Ui.Invoke(() => status.Text));

            Click(main, "aboutToolStripMenuItem");

            Assert.Equal("License: Not licensed", ChildText(main, "frmAbout", "License: "));
            Assert.NotNull(ChildText(main, "frmAbout", "Version "));
            Assert.Empty(Ui.TakeErrors());
        }
        finally
        {
            Ui.Invoke(() => { main.Close(); main.Dispose(); });
        }
    }

    [Fact]
    public async Task The_services_message_is_the_error()
    {
        using var service = new FakeService();

        var result = await ServiceApiClient.DeleteWatchAsync("none");

        Assert.Equal((false, "not found"), (result.Ok, result.Error));
    }

    [Theory]
    [InlineData("updatesToolStripMenuItem", "frmUpdates", "Not known: No update server is configured")]
    [InlineData("ssmsWatchToolStripMenuItem", "frmSsmsWatch", "No connected SSMS query windows found.")]
    public void Screen_says_what_it_cannot_reach(string menuItem, string form, string text)
    {
        using var service = new FakeService();
        var main = Open();
        try
        {
            Click(main, menuItem);

            Assert.True(Ui.WaitFor(() => ChildText(main, form, text) != null, TimeSpan.FromSeconds(20)),
                string.Join(" | ", Ui.Invoke(() => main.MdiChildren.SelectMany(Texts).ToList())));
            Assert.Empty(Ui.TakeErrors());
        }
        finally
        {
            Ui.Invoke(() => { main.Close(); main.Dispose(); });
        }
    }

    private static SsmsObservation Seen(int second, bool running, bool visible = true, int login = 1) =>
        new(DateTimeOffset.FromUnixTimeSeconds(second), visible, running, new DateTime(2026, 1, login), null);

    /// <summary>A query ends only after three idle polls; a vanished or reused session is lost, never finished.</summary>
    [Theory]
    [InlineData(2, SsmsWatchState.Running)]
    [InlineData(3, SsmsWatchState.Finished)]
    public void Idle_polls_confirm_the_end(int idlePolls, SsmsWatchState expected)
    {
        var tracker = new SsmsWatchTracker();
        tracker.Observe(Seen(0, running: true));
        for (var i = 1; i <= idlePolls; i++) tracker.Observe(Seen(i, running: false));

        Assert.Equal(expected, tracker.State);
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 2)]
    public void A_lost_session_is_not_a_finish(bool visible, int login)
    {
        var tracker = new SsmsWatchTracker();
        tracker.Observe(Seen(0, running: true));

        Assert.Equal(SsmsWatchState.SessionLost, tracker.Observe(Seen(1, running: false, visible, login)));
    }
}
