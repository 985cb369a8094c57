using SOLMEVIO.Tools;

namespace NotifyMeWhen.App.Tests;

[Collection("UI")]
public class MessageBoxTimedTests
{
    [Fact]
    public void Timed_box_counts_down_and_closes_with_its_default_button()
    {
        var ticks = 0;
        EventHandler<MessageBoxTimedEventArgs> onTick = (_, _) => Interlocked.Increment(ref ticks);
        MessageBoxTimed.CountdownTick += onTick;
        try
        {
            var started = DateTime.UtcNow;
            var result = Ui.Invoke(() => MessageBoxTimed.Show("Closes by itself", "MessageBoxTimed test", 1500,
                MessageBoxButtons.YesNo, DialogResult.None, showCountDown: true));

            Assert.Equal(DialogResult.No, result);
            Assert.True(ticks > 0, "no countdown tick");
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(15));
        }
        finally
        {
            MessageBoxTimed.CountdownTick -= onTick;
        }
    }

    [Fact]
    public void Progress_box_closes_with_its_default_button_when_time_runs_out()
    {
        var result = Ui.Invoke(() => MessageBoxTimed.ShowWithProgress("Closes by itself", "MessageBoxTimed test", 1000, MessageBoxButtons.YesNo));
        Assert.Equal(DialogResult.No, result);
    }
}
