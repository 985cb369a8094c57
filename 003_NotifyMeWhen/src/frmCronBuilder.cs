using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace NotifyMeWhen;

/// <summary>
/// Builds the Quartz cron text a scheduled report's Schedule field takes (seconds minutes hours
/// day-of-month month day-of-week, in this PC's local time) from a few plain choices, and hands
/// it back in <see cref="Expression"/>. Only schedules the service accepts are offered: a run at
/// most every 5 minutes. A text it can't read back stays as it was until a choice is changed.
/// </summary>
public partial class frmCronBuilder : Form
{
    private static readonly string[] Days = ["MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN"];
    // Divisors of 60 only: "0/N" restarts at minute 0 each hour, so any other step would leave a
    // gap shorter than 5 minutes across the hour.
    private static readonly int[] MinuteSteps = [5, 10, 15, 20, 30];

    private readonly CheckBox[] _dayBoxes;
    private bool _loading;

    /// <summary>The cron text built; the text passed in while nothing has been changed.</summary>
    public string Expression { get; private set; }

    public frmCronBuilder(string? expression)
    {
        InitializeComponent();
        _dayBoxes = Days.Select((d, i) => new CheckBox { Text = d, AutoSize = true, Tag = d, TabIndex = i }).ToArray();
        pnlDays.Controls.AddRange(_dayBoxes);
        cboStep.Items.AddRange(MinuteSteps.Select(s => (object)s.ToString(CultureInfo.InvariantCulture)).ToArray());
        foreach (var box in _dayBoxes) box.CheckedChanged += Choice_Changed;

        Expression = (expression ?? string.Empty).Trim();
        _loading = true;
        cboRepeat.SelectedIndex = 3;
        cboStep.SelectedIndex = 2;
        _dayBoxes[0].Checked = true;
        var understood = Read(Expression);
        _loading = false;
        ShowEnabled();
        if (understood || Expression.Length == 0) Build();
        else txtExpression.Text = Expression;
        lblNote.Text = understood || Expression.Length == 0
            ? "Runs in this PC's local time."
            : "The current schedule can't be shown with these choices; it is kept unless you change one.";
    }

    /// <summary>Sets the choices from a cron text this builder makes; false when it isn't one.</summary>
    private bool Read(string cron)
    {
        var f = cron.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 6 || f[0] != "0" || f[4] != "*") return false;
        if (f[1].StartsWith("0/", StringComparison.Ordinal) && f[2] == "*" && f[3] == "*" && f[5] == "?"
            && Array.IndexOf(MinuteSteps, Number(f[1][2..], 0, 59)) is var step and >= 0)
        {
            cboRepeat.SelectedIndex = 0;
            cboStep.SelectedIndex = step;
            return true;
        }
        if (Number(f[1], 0, 59) is not { } minute) return false;
        numMinute.Value = minute;
        if (f[2] == "*")
        {
            cboRepeat.SelectedIndex = 1;
            return f[3] == "*" && f[5] == "?";
        }
        if (Number(f[2], 0, 23) is not { } hour) return false;
        numHour.Value = hour;
        if (f[3] == "*" && f[5] == "?")
        {
            cboRepeat.SelectedIndex = 2;
            return true;
        }
        if (f[3] == "?" && f[5].Split(',') is var days && days.All(d => Days.Contains(d)))
        {
            cboRepeat.SelectedIndex = 3;
            foreach (var box in _dayBoxes) box.Checked = days.Contains((string)box.Tag);
            return true;
        }
        if (f[5] == "?" && Number(f[3], 1, 31) is { } day)
        {
            cboRepeat.SelectedIndex = 4;
            numDay.Value = day;
            return true;
        }
        return false;
    }

    private static int? Number(string text, int min, int max) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= min && n <= max ? n : null;

    private void Build()
    {
        var minute = ((int)numMinute.Value).ToString(CultureInfo.InvariantCulture);
        var hour = ((int)numHour.Value).ToString(CultureInfo.InvariantCulture);
        var days = string.Join(",", _dayBoxes.Where(b => b.Checked).Select(b => (string)b.Tag));
        Expression = cboRepeat.SelectedIndex switch
        {
            0 => $"0 0/{cboStep.SelectedItem} * * * ?",
            1 => $"0 {minute} * * * ?",
            2 => $"0 {minute} {hour} * * ?",
            3 => $"0 {minute} {hour} ? * {(days.Length == 0 ? "MON" : days)}",
            _ => $"0 {minute} {hour} {(int)numDay.Value} * ?"
        };
        txtExpression.Text = Expression;
    }

    /// <summary>Only the inputs the chosen repeat uses are enabled.</summary>
    private void ShowEnabled()
    {
        var repeat = cboRepeat.SelectedIndex;
        cboStep.Enabled = repeat == 0;
        numMinute.Enabled = repeat >= 1;
        numHour.Enabled = repeat >= 2;
        pnlDays.Enabled = repeat == 3;
        numDay.Enabled = repeat == 4;
    }

    private void Choice_Changed(object? sender, EventArgs e)
    {
        if (_loading) return;
        ShowEnabled();
        Build();
        lblNote.Text = "Runs in this PC's local time.";
    }
}
