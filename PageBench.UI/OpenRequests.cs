using System.IO.Pipes;

namespace PageBench.UI;

/// <summary>
/// Open an already-running copy instead of starting a second one.
///
/// Each Windows session gets its own pipe name (PageBench_Open_{SessionId}), so fast user switching
/// gets one copy per person and nobody's second launch lands in somebody else's window.
///
/// Only one client at a time.
/// </summary>
internal static class OpenRequests
{
    /// <summary>
    /// Sender and listener must build the same name; the session id keeps each session's copy on
    /// its own pipe.
    /// </summary>
    private static string PipeName =>
        $@"PageBench_Open_{System.Diagnostics.Process.GetCurrentProcess().SessionId}";

    /// <summary>Hand a path to the instance that's already running. False if there isn't one.</summary>
    public static bool TrySend(string path)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.Out, PipeOptions.None);
            // Waits at most 1.5 seconds; no listener shows up as a timeout and the method returns
            // false.
            client.Connect(1500);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>Serve requests until cancelled. Each path arrives on the caller-provided callback.</summary>
    public static void Listen(Action<string> onPath, CancellationToken stop) =>
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance exists, and a new one is created for each
                    // connection after the last is disposed.
                    using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(stop);
                    using var reader = new StreamReader(server);
                    var line = await reader.ReadLineAsync(stop);
                    // Blank lines, non-PDF names and missing files are dropped. onPath runs on a
                    // thread-pool thread, so a UI callback has to marshal itself.
                    if (!string.IsNullOrWhiteSpace(line)
                        && line.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(line))
                        onPath(line);
                }
                catch (OperationCanceledException) { break; }
                catch (IOException)
                { await Task.Delay(500); }
            }
        }, stop);
}
