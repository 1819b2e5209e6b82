// Stand-in for the client of SOLMEVIO's update service (Ratchet), which can't be reached here, and
// for the Ratchet app, which is not on this machine. The latest version of each product comes from a
// local feed file named by the SOLMEVIO_UPDATE_FEED environment variable, one line a product:
// "PageBench 1.4.0 https://example.test/notes". With no feed there is no update.
namespace SOLMEVIO.Tools;

public sealed record UpdateCheckResult(bool UpdateAvailable, string? LatestVersion = null, string? ReleaseNotesUrl = null);

public static class RatchetClient
{
    public const string FeedVariable = "SOLMEVIO_UPDATE_FEED";

    public static Task<UpdateCheckResult> CheckAsync(string product, string currentVersion, CancellationToken ct)
    {
        var feed = Environment.GetEnvironmentVariable(FeedVariable);
        if (string.IsNullOrEmpty(feed) || !File.Exists(feed)) return Task.FromResult(new UpdateCheckResult(false));
        foreach (var line in File.ReadLines(feed))
        {
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !parts[0].Equals(product, StringComparison.OrdinalIgnoreCase)) continue;
            var newer = Version.TryParse(parts[1], out var latest) && Version.TryParse(currentVersion, out var current) && latest > current;
            return Task.FromResult(new UpdateCheckResult(newer, parts[1], parts.Length > 2 ? parts[2] : null));
        }
        return Task.FromResult(new UpdateCheckResult(false));
    }

    public static Task<(bool Added, string Message)> AddToRatchetAsync(string product, CancellationToken ct)
        => Task.FromResult((false, $"Ratchet is not installed on this computer, so {product} could not be added to it."));
}
