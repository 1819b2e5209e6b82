/*
 * Passes the arguments and the console's output and error writers to CliApp.RunAsync, and its
 * integer result becomes the process exit code.
 */
namespace PageBench.Cli;

internal static class Program
{
    private static Task<int> Main(string[] args) => CliApp.RunAsync(args, Console.Out, Console.Error);
}
