using System.Text.Json;

namespace PageBench.Core.Config;

/// <summary>User preferences persisted in settings.json.</summary>
public sealed class AppSettings
{
    /// <summary>Folder Open and Add start in; updated after each successful open.</summary>
    public string LastOpenFolder { get; set; } = "";

    /// <summary>Folder Save, Save As and the tools start in; updated after each save.</summary>
    public string LastSaveFolder { get; set; } = "";

    /// <summary>Raster width for page thumbnails, pixels.</summary>
    public int ThumbnailWidth { get; set; } = 160;

    /// <summary>Resolution PDF pages are rasterized at for export and as-image output.</summary>
    public int ImageDpi { get; set; } = 150;

    /// <summary>Last signature image used, remembered so it isn't re-picked each run.</summary>
    public string SignatureImagePath { get; set; } = "";

    /// <summary>Default watermark text.</summary>
    public string WatermarkText { get; set; } = "CONFIDENTIAL";

}

/// <summary>
/// Reads and writes AppSettings as indented JSON under %LOCALAPPDATA%\SOLMEVIO\PageBench,
/// with a write-then-rename save. Missing or unreadable files load as defaults.
/// </summary>
public static class SettingsStore
{
    /// <summary>
    /// Shared by Load and Save. Default naming means JSON names are the C# property names, matched
    /// case-sensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Reads the settings file. Missing input or a read error yield default settings as if the file
    /// were absent, with the bad file moved aside so the next start is clean.
    /// </summary>
    public static AppSettings Load(string? path = null)
    {
        // A null path uses the standard settings file; tests pass their own path.
        path ??= Paths.SettingsFile;
        try
        {
            if (!File.Exists(path))
            {
                return new AppSettings();
            }

            // Properties missing from the file keep their initializer defaults. A file holding
            // just null loads as defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Only JSON and IO errors move the file aside; an existing .damaged file is replaced.
            // A failed move is ignored and defaults are still returned.
            try { File.Move(path, path + ".damaged", overwrite: true); } catch (IOException) { }
            return new AppSettings();
        }
    }

    /// <summary>
    /// Writes the settings to settings.json under the application data folder, using a temporary
    /// file and rename so existing settings are not left half-written.
    /// </summary>
    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        // Created here so a first Save works even before Paths.EnsureAll has run.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        // The temporary file sits in the same folder, so the move replaces settings.json in one
        // step. A crash before the move leaves the old file intact, and the leftover .tmp is
        // overwritten next time.
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
        File.Move(temp, path, overwrite: true);
    }
}
