// Stand-in for SOLMEVIO's WinFormsKit theming library, which can't be had here: the plain system
// look, a window sized to fit its screen, and secondary text drawn in the system's grey.
namespace SOLMEVIO.Tools.WinFormsKit;

public enum TextRole { SecondaryText }

public static class UiSettingsStore
{
    /// <summary>Where an app's look settings would be kept.</summary>
    public static string PathFor(string app)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", app, "ui.json");
}

public static class ThemeManager
{
    /// <summary>The stand-in has one look, the system's, so the settings file is only remembered.</summary>
    public static string? SettingsPath { get; private set; }

    public static void Initialize(string settingsPath) => SettingsPath = settingsPath;

    public static void Attach(Form form) => form.Font = SystemFonts.MessageBoxFont;
}

public static class ThemeApplier
{
    public static void SetRole(Control control, TextRole role) => control.ForeColor = SystemColors.GrayText;
}

public static class ScreenFit
{
    /// <summary>The screen under the mouse pointer.</summary>
    public static Func<Screen> CursorTarget { get; } = () => Screen.FromPoint(Cursor.Position);

    /// <summary>Gives the form its size, no larger than the target screen's working area, centred on it.</summary>
    public static void Init(Form form, Size size, Size minimum, Func<Screen> target)
    {
        var area = target().WorkingArea;
        form.MinimumSize = minimum;
        form.StartPosition = FormStartPosition.Manual;
        form.Size = new Size(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
        form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
    }
}
