using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

public class WatchRuleTests
{
    /// <summary>The latch raises only after raiseAfter holds in a row (a miss starts the count again) and clears after clearAfter misses.</summary>
    [Theory]
    [InlineData(1, 1, "H", "R")]
    [InlineData(3, 1, "HHMHHH", "-----R")]
    [InlineData(2, 2, "HHMHMM", "-R---C")]
    public void AlertLatch_raises_and_clears_on_consecutive_runs(int raiseAfter, int clearAfter, string runs, string expected)
    {
        var latch = new AlertLatch(raiseAfter, clearAfter);
        var seen = string.Concat(runs.Select(r => latch.Update(r == 'H') switch
        {
            LatchChange.Raised => 'R',
            LatchChange.Cleared => 'C',
            _ => '-',
        }));
        Assert.Equal(expected, seen);
    }

    /// <summary>A saved watch is held to its type's interval minimum and required fields, with the message the app shows.</summary>
    [Theory]
    [InlineData(5, "sqlservr", "Check interval must be between")]
    [InlineData(60, "", "'Program name' is required.")]
    public void Watch_settings_are_checked_against_the_type(int checkSeconds, string processName, string message)
    {
        var type = WatchTypeRegistry.Find("process")!;
        var info = type.GetInfo();
        var config = new WatchConfig
        {
            Type = type.Type, Name = "w", CheckSeconds = checkSeconds, Recipients = ["ops@example.com"],
            Settings = info.Fields.ToDictionary(f => f.Key, f => f.Key == "ProcessName" ? processName : f.Default),
        };
        Assert.StartsWith(message, WatchValidator.Validate(config, info));
    }
}
