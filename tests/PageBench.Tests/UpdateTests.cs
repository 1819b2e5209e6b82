/*
 * Checks the update notices against a feed file and the choices stored in updates.json under
 * Paths.Root. Each test starts with no stored choices and a fresh, empty temporary feed, named
 * through RatchetClient.FeedVariable. Check runs CheckAsync and passes its result to NoticesFor.
 * Choices made on one model are seen by a new model, so the skip, the messages switch and the
 * reminder state are persisted, not held in memory.
 */
using PageBench.Core.Config;
using PageBench.Core.Updates;
using SOLMEVIO.Tools;

namespace PageBench.Tests;

/// <summary>The update notice rules, with the feed and the user's choices in temporary files.</summary>
public sealed class UpdateTests : IDisposable
{
    private readonly string _feed = Path.GetTempFileName();

    public UpdateTests()
    {
        // Removing the stored choices keeps a skip or a dismissal from an earlier test from hiding
        // notices in this one.
        File.Delete(Path.Combine(Paths.Root, "updates.json"));
        Environment.SetEnvironmentVariable(RatchetClient.FeedVariable, _feed);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(RatchetClient.FeedVariable, null);
        File.Delete(_feed);
    }

    private static async Task<IReadOnlyList<UpdateNotice>> Check(UpdateNoticeModel model) => model.NoticesFor(await model.CheckAsync(default));

    [Fact]
    public async Task ANewerVersionShowsUntilSkipped_AndTheSkipIsKept()
    {
        // A feed line is product, version and optional notes link, and lines for other products
        // are ignored. 1.10.0 beats 1.9.0, so versions compare by number, not as text.
        File.WriteAllText(_feed, "Other 9.0\nPageBench 1.10.0 https://example.test/notes.\n");
        var model = UpdateNoticeModel.ForProduct("1.9.0");
        var notice = (await Check(model)).Single(n => n.Kind == UpdateNoticeKind.NewVersion);
        Assert.Equal(("1.10.0", "https://example.test/notes."), (notice.Version, notice.ReleaseNotesUrl));
        var link = Assert.Single(UpdateNoticeModel.LinksIn(notice.Text));
        // The notice keeps the trailing period in ReleaseNotesUrl, but LinksIn stops the link
        // before it. Start is the link's index in the text.
        Assert.Equal((notice.Text.IndexOf("https", StringComparison.Ordinal), "https://example.test/notes"), (link.Start, link.Url));
        model.SkipVersion(notice);
        Assert.DoesNotContain(await Check(UpdateNoticeModel.ForProduct("1.9.0")), n => n.Kind == UpdateNoticeKind.NewVersion);
        // A skip covers only the skipped version: 1.11.0 shows again.
        File.WriteAllText(_feed, "PageBench 1.11.0");
        Assert.Contains(await Check(UpdateNoticeModel.ForProduct("1.9.0")), n => n.Kind == UpdateNoticeKind.NewVersion);
    }

    [Fact]
    public async Task NoNoticeForTheSameVersion_NoFeed_OrMessagesOff()
    {
        File.WriteAllText(_feed, "PageBench 1.2.0");
        Assert.DoesNotContain(await Check(UpdateNoticeModel.ForProduct("1.2.0")), n => n.Kind == UpdateNoticeKind.NewVersion);
        var model = UpdateNoticeModel.ForProduct("1.0.0");
        // Turning messages off is stored, and the next model reports MessagesOff.
        model.SetMessages(false, false);
        Assert.True(UpdateNoticeModel.ForProduct("1.0.0").MessagesOff);
        Assert.DoesNotContain(await Check(UpdateNoticeModel.ForProduct("1.0.0")), n => n.Kind == UpdateNoticeKind.NewVersion);
        File.Delete(_feed);
        model.SetMessages(true, false);
        // With no feed file the check reports no update.
        Assert.False((await model.CheckAsync(default)).UpdateAvailable);
    }

    [Fact]
    public async Task TheRatchetReminderRestsWhenPutOff_AndStopsWhenDismissed()
    {
        var model = UpdateNoticeModel.ForProduct("1.0.0");
        // An empty feed still gives the reminder notice, with the offer to add the product.
        var reminder = (await Check(model)).Single(n => n.Kind == UpdateNoticeKind.Ratchet);
        Assert.True(reminder.OfferAddToRatchet);
        var (added, message) = await model.AddToRatchetAsync(default);
        Assert.False(added);
        // Adding fails here with a "not installed" message.
        Assert.Contains("not installed", message);
        model.ReminderShown();
        // Once the reminder is marked shown, the next check gives no notices at all.
        Assert.Empty(await Check(UpdateNoticeModel.ForProduct("1.0.0")));
        File.Delete(Path.Combine(Paths.Root, "updates.json"));
        model = UpdateNoticeModel.ForProduct("1.0.0");
        model.DontShowReminderAgain();
        Assert.Empty(await Check(UpdateNoticeModel.ForProduct("1.0.0")));
    }

    /// <summary>
    /// Only absolute http and https links count. A scheme-less address, other schemes and null are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("https://example.test/a", true)]
    [InlineData("http://example.test", true)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("example.test/a", false)]
    [InlineData(null, false)]
    public void OnlyWebLinksMayBeOpened(string? url, bool expected) => Assert.Equal(expected, UpdateNoticeModel.IsWebLink(url));
}
