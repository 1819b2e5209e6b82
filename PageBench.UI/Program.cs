/*
 * Runs the app as a single instance per Windows session, where a later launch forwards its first
 * existing PDF argument to the running copy and exits. The first instance sets up file logging,
 * records the startup PDF, installs logging exception handlers, and runs MainForm, flushing the
 * log afterwards.
 */
using PageBench.Core.Config;
using Serilog;

namespace PageBench.UI;

internal static class Program
{
    /// <summary>File the shell handed us, captured after the second-instance check.</summary>
    internal static string? StartupFile { get; private set; }

    [STAThread]
    private static int Main(string[] args)
    {
        // One app, one window. The Local\ prefix scopes this to the Windows session, so a second
        // session gets its own copy instead of someone else's window.
        using var mutex = new System.Threading.Mutex(true, @"Local\PageBench_UI", out bool first);
        if (!first)
        {
            var forwarded = args.FirstOrDefault(a =>
                a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
            if (forwarded is not null)
                OpenRequests.TrySend(Path.GetFullPath(forwarded));
            return 0;
        }

        try
        {
            Paths.EnsureAll();
            // Writes daily files capped at 1 GiB each (1L << 30) and keeps 14; the Async wrapper
            // queues writes, which is why the log is flushed before exit.
            Log.Logger = Core.Logging.AutoTicketLogging.AddAutoTicket(
                    new LoggerConfiguration().MinimumLevel.Information()
                        .WriteTo.Async(c => c.File(
                            Path.Combine(Paths.LogDir, "PageBench-.log"),
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            fileSizeLimitBytes: 1L << 30,
                            rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 14)),
                    "PageBench", AppInfo.Version)
                .CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* logging is best-effort; the app must still launch */ }

        var fileArg = args.FirstOrDefault(a =>
            a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
        // Only the first instance reaches this point, so StartupFile holds an existing .pdf or
        // null.
        StartupFile = fileArg is null ? null : Path.GetFullPath(fileArg);

        ApplicationConfiguration.Initialize();
        // CatchException routes UI-thread exceptions to the handler below instead of ending the
        // process, so the app keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Log.Error(e.Exception, "UI.ThreadException");
            MessageBox.Show("Something went wrong and was reported to SOLMEVIO: " + e.Exception.Message,
                "PageBench", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log.Fatal(ex, "UI.UnhandledException");
            // Flushes here because the process is ending and queued log events would otherwise be
            // lost.
            Log.CloseAndFlush();
        };

        SOLMEVIO.Tools.WinFormsKit.ThemeManager.Initialize(
            SOLMEVIO.Tools.WinFormsKit.UiSettingsStore.PathFor("PageBench"));

        // Licence check.
        PageBench.Core.Licensing.AppLicense.Initialize();

        Application.Run(new MainForm());
        Log.CloseAndFlush();
        return 0;
    }
}
