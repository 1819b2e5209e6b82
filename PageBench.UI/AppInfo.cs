namespace PageBench.UI;

/// <summary>The running version, "major.minor.patch", the same one the error reports carry.</summary>
internal static class AppInfo
{
    public static string Version { get; } = Core.Logging.AutoTicketLogging.CurrentVersion();
}
