namespace PageBench.UI;

/// <summary>The start-up that newer .NET generates for a Windows Forms app, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
