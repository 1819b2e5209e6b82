namespace PageBench.UI;

/// <summary>
/// The small dialog every tool builds: labelled rows, wide controls and notes above OK and Cancel.
/// When OK is pressed, <see cref="Checker"/> may name what is wrong; the dialog then shows it and
/// stays open.
/// </summary>
internal sealed class Dlg : Form
{
    private readonly TableLayoutPanel _table = new() { AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
    private readonly Label _problem = new() { AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = Color.Firebrick };
    private readonly Button _ok;
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

    public Dlg(string title, string okText)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _ok = new Button { Text = okText, AutoSize = true };
        _ok.Click += (_, _) =>
        {
            string? problem = Checker?.Invoke();
            _problem.Text = problem ?? "";
            if (problem is null) DialogResult = DialogResult.OK;
        };
        AcceptButton = _ok;
        CancelButton = _cancel;
        Controls.Add(_table);
    }

    /// <summary>Null when the values may be used, else what to fix.</summary>
    public Func<string?>? Checker { get; set; }

    public T Row<T>(string label, T control) where T : Control
    {
        _table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 12, 3) });
        _table.Controls.Add(control);
        return control;
    }

    /// <summary>A control across both columns.</summary>
    public T Wide<T>(T control) where T : Control
    {
        _table.Controls.Add(control);
        _table.SetColumnSpan(control, 2);
        return control;
    }

    public void Note(string text)
        => Wide(new Label { Text = text, AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = SystemColors.GrayText, Margin = new Padding(3, 8, 3, 8) });

    /// <summary>Shows the dialog; true when it was closed with OK.</summary>
    public bool Ask(IWin32Window owner)
    {
        Wide(_problem);
        FlowLayoutPanel buttons = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right };
        buttons.Controls.AddRange(new Control[] { _cancel, _ok });
        Wide(buttons);
        // Mono sizes the columns only from controls in one column, so the table is made as wide as
        // its widest control across both.
        _table.MinimumSize = new Size(_table.Controls.Cast<Control>().Where(c => _table.GetColumnSpan(c) == 2)
            .Max(c => (c.AutoSize ? c.GetPreferredSize(Size.Empty).Width : c.Width) + c.Margin.Horizontal) + _table.Padding.Horizontal, 0);
        return ShowDialog(owner) == DialogResult.OK;
    }

    public static NumericUpDown Number(decimal value, decimal min, decimal max, int width, int decimals)
        => new() { Minimum = min, Maximum = max, Value = Math.Min(max, Math.Max(min, value)), Width = width, DecimalPlaces = decimals };

    /// <summary>The typed password, or null when cancelled.</summary>
    public static string? AskPassword(IWin32Window owner, string title, string prompt)
    {
        using Dlg d = new(title, "OK");
        d.Wide(new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(3, 3, 3, 8) });
        TextBox box = d.Row("Password", new TextBox { Width = 240, UseSystemPasswordChar = true });
        return d.Ask(owner) ? box.Text : null;
    }

    /// <summary>The typed text, or null when cancelled.</summary>
    public static string? AskText(IWin32Window owner, string title, string label, string initial, bool multiline)
    {
        using Dlg d = new(title, "OK");
        TextBox box = d.Row(label, new TextBox { Width = 300, Text = initial, Multiline = multiline, AcceptsReturn = multiline, Height = multiline ? 90 : 20 });
        return d.Ask(owner) ? box.Text : null;
    }
}
