// Stand-in for the maker's licence panel SOLMEVIO.Tools.LicensingUI (not served by any registry):
// the adapter contract the app implements and a plain WinForms panel that shows what the adapter
// gives it and hands each button to the adapter's verbs. It decides nothing and never grants a
// licence: every answer comes from the adapter (the app's service).
using System.Drawing;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.LicensingUI
{
    public enum LicenseScreenState
    {
        NotLicensed,
        Trial,
        Licensed,
        Expired,
    }

    /// <summary>The product's own texts for the screen.</summary>
    public sealed class LicenseScreenOptions
    {
        public string Intro { get; set; } = "";
        public string MachineNote { get; set; } = "";
        public string OfflineNote { get; set; } = "";
        public string Disclosure { get; set; } = "";
    }

    public sealed record AppLicenseDetails(
        string Application, string? LicensedTo, string? Customer, string? Type,
        DateTimeOffset? Issued, DateTimeOffset? Expires, string Computer, string AppVersion, string StatusText);

    /// <summary>What the panel reads and the verbs its buttons run.</summary>
    public interface ILicenseScreenAdapter
    {
        event EventHandler? LicenseChanged;
        LicenseScreenOptions Screen { get; }
        string ProductDisplayName { get; }
        void Refresh();
        string StatusText { get; }
        LicenseScreenState State { get; }
        bool IsValid { get; }
        string? ExpiryWarning { get; }
        string ComputerName { get; }
        AppLicenseDetails? Details { get; }
        bool TrialOffered { get; }
        bool CanStartTrial { get; }
        int TrialDays { get; }
        string PurchaseUrl { get; }
        bool IsValidEmail(string email);
        Task<(bool success, string error)> ActivateAsync(string licenseKey, string email, Action<string>? progress);
        Task<(bool success, string error)> ImportAsync(string path);
        Task<(bool success, string error)> StartTrialAsync(string email, Action<string>? progress);
    }

    public sealed class LicensePanel : UserControl
    {
        private readonly ILicenseScreenAdapter _adapter;
        private readonly Label _status = new() { AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        private readonly Label _facts = new() { AutoSize = true };
        private readonly TextBox _key = new() { Width = 320 };
        private readonly TextBox _email = new() { Width = 320 };
        private readonly Button _activate = new() { Text = "Activate", AutoSize = true };
        private readonly Button _import = new() { Text = "Import license file...", AutoSize = true };
        private readonly Button _trial = new() { Text = "Start free trial", AutoSize = true };
        private readonly Label _message = new() { Name = "Message", AutoSize = true, ForeColor = Color.DarkRed };

        public event EventHandler? LicenseChanged;

        public LicensePanel(ILicenseScreenAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            AutoScroll = true;
            var flow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
            flow.Controls.Add(Text(_adapter.Screen.Intro));
            flow.Controls.Add(_status);
            flow.Controls.Add(_facts);
            flow.Controls.Add(new Label { Text = "License key", AutoSize = true });
            flow.Controls.Add(_key);
            flow.Controls.Add(new Label { Text = "Email address", AutoSize = true });
            flow.Controls.Add(_email);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { _activate, _import, _trial });
            flow.Controls.Add(buttons);
            flow.Controls.Add(_message);
            flow.Controls.Add(Text(_adapter.Screen.MachineNote));
            flow.Controls.Add(Text(_adapter.Screen.OfflineNote));
            flow.Controls.Add(Text(_adapter.Screen.Disclosure));
            Controls.Add(flow);

            _activate.Click += async (_, _) => await RunAsync(() => _adapter.ActivateAsync(_key.Text, _email.Text, Show));
            _trial.Click += async (_, _) => await RunAsync(() => _adapter.StartTrialAsync(_email.Text, Show));
            _import.Click += async (_, _) =>
            {
                using var dialog = new OpenFileDialog { Title = "Import license file" };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    await RunAsync(() => _adapter.ImportAsync(dialog.FileName));
            };
            _adapter.LicenseChanged += (_, _) => { if (!IsDisposed && !InvokeRequired) RefreshState(); };
            RefreshState();
        }

        /// <summary>Re-reads the adapter and shows its state.</summary>
        public void RefreshState()
        {
            _status.Text = $"{_adapter.ProductDisplayName}: {_adapter.StatusText}";
            _status.ForeColor = _adapter.IsValid ? Color.DarkGreen : Color.DarkRed;
            var d = _adapter.Details;
            _facts.Text = string.Join(Environment.NewLine, new[]
            {
                $"State: {_adapter.State}",
                $"Computer: {_adapter.ComputerName}",
                d is null ? null : $"Licensed to: {d.LicensedTo ?? d.Customer} ({d.Type}), expires {d.Expires:d}",
                _adapter.ExpiryWarning,
                _adapter.TrialOffered ? $"Free trial: {_adapter.TrialDays} days" + (_adapter.CanStartTrial ? "" : " (not available)") : null,
                $"Buy a license: {_adapter.PurchaseUrl}",
            }.Where(l => !string.IsNullOrEmpty(l)));
            _trial.Enabled = _adapter.TrialOffered && _adapter.CanStartTrial;
        }

        private async Task RunAsync(Func<Task<(bool success, string error)>> verb)
        {
            _message.Text = "";
            Enabled = false;
            try
            {
                var (success, error) = await verb();
                _message.ForeColor = success ? Color.DarkGreen : Color.DarkRed;
                _message.Text = success ? "Done." : error;
                if (success)
                    LicenseChanged?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                Enabled = true;
                RefreshState();
            }
        }

        private void Show(string progress) => BeginInvoke(new Action(() => _message.Text = progress));

        private static Label Text(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(560, 0) };
    }
}
