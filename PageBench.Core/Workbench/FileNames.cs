namespace PageBench.Core.Workbench;

/// <summary>File names the window offers.</summary>
public static class FileNames
{
    /// <summary>Beside the file, its name with a word added: report.pdf and "edited" give report-edited.pdf.</summary>
    public static string Suggest(string path, string word)
        => Path.Combine(Path.GetDirectoryName(path) ?? "", $"{Path.GetFileNameWithoutExtension(path)}-{word}.pdf");

    /// <summary>Text fit to be part of a file name on any system: what Windows refuses becomes '-'.</summary>
    public static string Safe(string text)
    {
        var safe = new string(text.Select(c => c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '-' : c).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "part" : safe;
    }
}
