// Stand-in for SOLMEVIO's LicensingUI library, which can't be had here: a plain License panel that
// shows the status and hands the trial, the activation and the import to the licence engine's
// stand-in, which refuses them, and shows its answer and the disclosure text.
namespace SOLMEVIO.Tools.LicensingUI;

public sealed class LicenseScreenOptions
{
    public string MachineNote { get; set; } = "";
    public string Disclosure { get; set; } = "";
}

public sealed class AppLicenseCoreAdapter(AppLicenseCore core, LicenseScreenOptions options)
{
    public AppLicenseCore Core => core;
    public LicenseScreenOptions Options => options;
}

public sealed class LicensePanel : UserControl
{
    private readonly AppLicenseCore _core;
    private readonly Label _status = new() { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
    private readonly Label _answer = new() { AutoSize = true, MaximumSize = new Size(640, 0) };
    private readonly TextBox _email = new() { Width = 260 };
    private readonly TextBox _key = new() { Width = 260 };

    public event EventHandler? LicenseChanged;

    public LicensePanel(AppLicenseCoreAdapter adapter)
    {
        _core = adapter.Core;
        _core.LicenseChanged += (_, e) => { if (IsHandleCreated) BeginInvoke(() => { RefreshState(); LicenseChanged?.Invoke(this, e); }); };
        var trial = new Button { Text = "Start the free trial", AutoSize = true };
        trial.Click += async (_, _) => Show(await _core.StartTrialAsync(_email.Text.Trim()));
        var activate = new Button { Text = "Activate", AutoSize = true };
        activate.Click += async (_, _) => Show(await _core.ActivateAsync(_key.Text.Trim(), _email.Text.Trim()));
        var import = new Button { Text = "Import a license file...", AutoSize = true };
        import.Click += async (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "Import a license file" };
            if (dlg.ShowDialog(this) == DialogResult.OK) Show(await _core.ImportLicenseFileAsync(dlg.FileName));
        };
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        layout.Controls.AddRange(new Control[]
        {
            _status,
            new Label { Text = adapter.Options.MachineNote, AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(3, 8, 3, 8) },
            new Label { Text = "Email", AutoSize = true }, _email, trial,
            new Label { Text = "License key", AutoSize = true, Margin = new Padding(3, 12, 3, 3) }, _key, activate, import,
            _answer,
            new TextBox { Text = adapter.Options.Disclosure, Multiline = true, ReadOnly = true, Width = 640, Height = 150, ScrollBars = ScrollBars.Vertical },
        });
        Controls.Add(layout);
        RefreshState();
    }

    /// <summary>Shows the engine's status again.</summary>
    public void RefreshState() => _status.Text = _core.StatusText();

    private void Show((bool Ok, string Message) result)
    {
        _answer.Text = result.Message;
        RefreshState();
        if (result.Ok) LicenseChanged?.Invoke(this, EventArgs.Empty);
    }
}
