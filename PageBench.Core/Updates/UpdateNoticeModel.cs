using System.Text.Json;
using System.Text.RegularExpressions;
using PageBench.Core.Config;
using SOLMEVIO.Tools;

namespace PageBench.Core.Updates;

/// <summary>
/// What the window says about updates: a newer version, unless the user skipped it or turned the
/// update messages off, and now and then a reminder that SOLMEVIO's Ratchet updater can keep
/// PageBench up to date. The user's choices are kept in updates.json under <see cref="Paths.Root"/>.
/// </summary>
public sealed class UpdateNoticeModel
{
    private const string Product = "PageBench";

    /// <summary>How long "Remind me later" puts the Ratchet reminder off.</summary>
    private static readonly TimeSpan ReminderPause = TimeSpan.FromDays(30);

    private readonly string _version;
    private readonly string _file;
    private readonly Choices _choices;

    private UpdateNoticeModel(string version, string file)
    {
        _version = version;
        _file = file;
        try
        {
            _choices = File.Exists(file) ? JsonSerializer.Deserialize<Choices>(File.ReadAllText(file)) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Unreadable choices count as none made.
            _choices = new();
        }
    }

    /// <summary>The model for this product, running <paramref name="version"/>.</summary>
    public static UpdateNoticeModel ForProduct(string version) => new(version, Path.Combine(Paths.Root, "updates.json"));

    /// <summary>The user turned the new-version messages off.</summary>
    public bool MessagesOff => _choices.MessagesOff;

    /// <summary>Asks the update service whether a newer version exists.</summary>
    public Task<UpdateCheckResult> CheckAsync(CancellationToken ct) => RatchetClient.CheckAsync(Product, _version, ct);

    /// <summary>The notices to show for a check's result.</summary>
    public IReadOnlyList<UpdateNotice> NoticesFor(UpdateCheckResult result)
    {
        var notices = new List<UpdateNotice>();
        if (result.UpdateAvailable && !_choices.MessagesOff && result.LatestVersion != _choices.SkippedVersion)
        {
            notices.Add(new UpdateNotice(UpdateNoticeKind.NewVersion,
                $"{Product} {result.LatestVersion} is available (you have {_version})."
                + (result.ReleaseNotesUrl is null ? "" : " What is new: " + result.ReleaseNotesUrl),
                result.LatestVersion, result.ReleaseNotesUrl));
        }
        if (!_choices.ReminderOff && DateTime.UtcNow >= _choices.ReminderDue)
        {
            notices.Add(new UpdateNotice(UpdateNoticeKind.Ratchet,
                $"Ratchet, SOLMEVIO's updater, can keep {Product} up to date for you.", OfferAddToRatchet: true));
        }
        return notices;
    }

    /// <summary>Turns the new-version messages on or off; <paramref name="reminderToo"/> does the same to the Ratchet reminder.</summary>
    public void SetMessages(bool show, bool reminderToo)
    {
        _choices.MessagesOff = !show;
        if (reminderToo) _choices.ReminderOff = !show;
        Save();
    }

    /// <summary>No notice for the notice's version again; a later version still shows.</summary>
    public void SkipVersion(UpdateNotice notice)
    {
        _choices.SkippedVersion = notice.Version;
        Save();
    }

    /// <summary>"Remind me later": the Ratchet reminder rests for a while.</summary>
    public void ReminderShown()
    {
        _choices.ReminderDue = DateTime.UtcNow + ReminderPause;
        Save();
    }

    /// <summary>"Don't show again": no Ratchet reminder from now on.</summary>
    public void DontShowReminderAgain()
    {
        _choices.ReminderOff = true;
        Save();
    }

    /// <summary>Asks Ratchet to keep this product up to date.</summary>
    public Task<(bool Added, string Message)> AddToRatchetAsync(CancellationToken ct) => RatchetClient.AddToRatchetAsync(Product, ct);

    /// <summary>True for an absolute http or https address, the only links a notice may open.</summary>
    public static bool IsWebLink(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>Where the web links in a notice's text are; a full stop or bracket after a link is not part of it.</summary>
    public static IEnumerable<(int Start, int Length, string Url)> LinksIn(string text)
        => Regex.Matches(text, @"https?://\S+").Cast<Match>()
            .Select(m => (m.Index, Url: m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', '"', '\'')))
            .Where(l => IsWebLink(l.Url))
            .Select(l => (l.Index, l.Url.Length, l.Url));

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_choices));
    }

    /// <summary>The user's choices as stored.</summary>
    private sealed class Choices
    {
        public bool MessagesOff { get; set; }
        public string? SkippedVersion { get; set; }
        public bool ReminderOff { get; set; }
        public DateTime ReminderDue { get; set; }
    }
}
