/*
 * Runs each command end to end through CliApp.RunAsync. Every test writes generated PDFs into its
 * own temporary folder, captures standard output and error in string writers, and checks the exit
 * code, the printed text and the files written. Pdfs.Make gives page i a width of 100 + i points
 * and Pdfs.Widths reads i back, so a list such as 3,2,1,2 is the original page numbers in their
 * new order. In these runs, 0 means success and 2 a usage error or refused input. 1 means the
 * command ran but part of it failed: an unknown form field, or one file in a batch.
 */
using PageBench.Cli;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PageBench.Tests;

/// <summary>Each command through CliApp.RunAsync, as the start calls it, on PDFs the tests make.</summary>
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder and
    /// outputs never collide across tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pagebench-cli-").FullName;

    /// <summary>
    /// The delete is recursive so it also removes the part and image folders that split, images and
    /// batch runs create.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string P(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// The name hides System.IO.File inside this class, which is why the static class is written in
    /// full elsewhere.
    /// </summary>
    private string File(string name, byte[] data)
    {
        System.IO.File.WriteAllBytes(P(name), data);
        return P(name);
    }

    /// <summary>Free runs go through the licence as the start does; paid ones answer isPaid themselves.</summary>
    private static async Task<(int Code, string Out, string Err)> Run(bool paid, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // Paid runs pass a default cancellation token and an isPaid delegate that always answers
        // true. Free runs use the short overload, which reads the licence from the data folder set
        // up in Pdfs.
        var code = paid
            ? await CliApp.RunAsync(args, output, error, default, () => true)
            : await CliApp.RunAsync(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public async Task NoArgumentsPrintsUsageAndExits2_HelpExits0_UnknownCommandIsAUsageError()
    {
        // With no arguments, the usage text goes to standard output rather than error, yet the
        // exit code is still 2.
        var none = await Run(false);
        Assert.Equal(2, none.Code);
        Assert.Contains("pagebench-cli info", none.Out);
        Assert.Equal(0, (await Run(false, "--help")).Code);
        var unknown = await Run(false, "frobnicate");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Unknown command 'frobnicate'", unknown.Err);
    }

    [Fact]
    public async Task InfoDescribesPages_AndALockedFileWithoutItsPassword()
    {
        var info = await Run(false, "info", File("a.pdf", Pdfs.Make(3)));
        Assert.Equal(0, info.Code);
        Assert.Contains("Pages:       3", info.Out);
        // Info does not refuse a locked file: it exits 0 and prints a hint. Rotate on the same
        // file exits 2 (see the password tests below).
        var locked = await Run(false, "info", File("locked.pdf", Pdfs.Make(2, "pw")));
        Assert.Equal(0, locked.Code);
        Assert.Contains("password-protected; give --password", locked.Out);
    }

    [Fact]
    public async Task MergeTakesThePagesNamedAfterTheAt()
    {
        var a = File("a.pdf", Pdfs.Make(3));
        var b = File("b.pdf", Pdfs.Make(2));
        // "@3-2" picks pages 3 then 2 of a (a descending range runs backwards), and b contributes
        // all its pages, giving 3,2 followed by 1,2.
        Assert.Equal(0, (await Run(false, "merge", a + "@3-2", b, "--out", P("m.pdf"))).Code);
        Assert.Equal(new[] { 3, 2, 1, 2 }, Pdfs.Widths(P("m.pdf")));
    }

    [Theory]
    [InlineData("--ranges", "1-2;3-5", "a-pages-1-2.pdf", "a-pages-3-5.pdf")]
    [InlineData("--every", "3", "a-pages-1-3.pdf", "a-pages-4-5.pdf")]
    [InlineData("--each", null, "a-page-1.pdf", "a-page-5.pdf")]
    public async Task SplitWritesEachPartIntoTheFolder(string how, string? value, string first, string last)
    {
        // Only --each takes no value, so its null skips the Add. Part names are the input's stem
        // plus "pages-a-b" or "page-n". For 5 pages, --every 3 gives 1-3 and 4-5.
        var args = new List<string> { "split", File("a.pdf", Pdfs.Make(5)), how };
        if (value is not null) args.Add(value);
        args.AddRange(new[] { "--out-dir", P("parts") });
        Assert.Equal(0, (await Run(false, args.ToArray())).Code);
        // [0] is the first page of the first part and [^1] the last page of the last part, so the
        // parts together reach from page 1 to page 5.
        Assert.Equal(1, Pdfs.Widths(Path.Combine(P("parts"), first))[0]);
        Assert.Equal(5, Pdfs.Widths(Path.Combine(P("parts"), last))[^1]);
    }

    [Fact]
    public async Task RotateTurnsOnlyTheNamedPages()
    {
        // -90 degrees is stored as 270. Page 1 is outside "2-3" and keeps 0.
        Assert.Equal(0, (await Run(false, "rotate", File("a.pdf", Pdfs.Make(3)), "--degrees", "-90", "--pages", "2-3", "--out", P("r.pdf"))).Code);
        using var doc = Pdfs.Open(P("r.pdf"));
        Assert.Equal(new[] { 0, 270, 270 }, doc.Pages.Cast<PdfPage>().Select(p => p.Rotate));
    }

    [Fact]
    public async Task ExtractKeepsARepeatedPageTwice()
    {
        // Unlike reorder, extract lets a page appear more than once.
        Assert.Equal(0, (await Run(false, "extract", File("a.pdf", Pdfs.Make(4)), "--pages", "4,2,4", "--out", P("x.pdf"))).Code);
        Assert.Equal(new[] { 4, 2, 4 }, Pdfs.Widths(P("x.pdf")));
    }

    [Fact]
    public async Task DeleteRemovesThePages_ButNeverTheLastOne()
    {
        var a = File("a.pdf", Pdfs.Make(5));
        // On 5 pages, "2,4-end" removes 2, 4 and 5, leaving pages 1 and 3.
        Assert.Equal(0, (await Run(false, "delete", a, "--pages", "2,4-end", "--out", P("d.pdf"))).Code);
        Assert.Equal(new[] { 1, 3 }, Pdfs.Widths(P("d.pdf")));
        // "all" would leave an empty document, so delete refuses it with code 2 and writes nothing
        // usable.
        var all = await Run(false, "delete", a, "--pages", "all", "--out", P("none.pdf"));
        Assert.Equal(2, all.Code);
        Assert.Contains("at least one page", all.Err);
    }

    [Theory]
    [InlineData("3,1,2,4-end", new[] { 3, 1, 2, 4, 5 })]
    [InlineData("reverse", new[] { 5, 4, 3, 2, 1 })]
    public async Task ReorderPutsThePagesInTheOrderAsked(string order, int[] expected)
    {
        // "4-end" expands to 4,5. "reverse" is a keyword for the whole document backwards.
        Assert.Equal(0, (await Run(false, "reorder", File("a.pdf", Pdfs.Make(5)), "--order", order, "--out", P("o.pdf"))).Code);
        Assert.Equal(expected, Pdfs.Widths(P("o.pdf")));
    }

    [Fact]
    public async Task ReorderRefusesAnOrderThatLeavesPagesOut()
    {
        // Reorder needs every page exactly once. On 4 pages "3,1" leaves out 2 and 4, and the
        // error lists them.
        var r = await Run(false, "reorder", File("a.pdf", Pdfs.Make(4)), "--order", "3,1", "--out", P("o.pdf"));
        Assert.Equal(2, r.Code);
        Assert.Contains("Missing: 2, 4", r.Err);
    }

    [Fact]
    public async Task CompressWritesAFileThatStillOpens()
    {
        // The output's size line contains "KB". Page widths read 1,2,3, so compression keeps the
        // pages and their order.
        var r = await Run(true, "compress", File("a.pdf", Pdfs.Make(3)), "--out", P("c.pdf"));
        Assert.Equal(0, r.Code);
        Assert.Contains("KB", r.Out);
        Assert.Equal(new[] { 1, 2, 3 }, Pdfs.Widths(P("c.pdf")));
    }

    [Fact]
    public async Task WatermarkDrawsTextOnTheNamedPagesOnly()
    {
        // "odd" on 3 pages means pages 1 and 3. HasText looks for the Tj or TJ text operators in
        // each page's content.
        Assert.Equal(0, (await Run(true, "watermark", File("a.pdf", Pdfs.Make(3)), "--text", "DRAFT", "--pages", "odd", "--out", P("w.pdf"))).Code);
        using var doc = Pdfs.Open(P("w.pdf"));
        Assert.Equal(new[] { true, false, true }, doc.Pages.Cast<PdfPage>().Select(Pdfs.HasText));
    }

    [Fact]
    public async Task NumberDrawsTextOnEveryPage()
    {
        Assert.Equal(0, (await Run(true, "number", File("a.pdf", Pdfs.Make(2)), "--position", "top_left", "--out", P("n.pdf"))).Code);
        using var doc = Pdfs.Open(P("n.pdf"));
        Assert.All(doc.Pages.Cast<PdfPage>(), p => Assert.True(Pdfs.HasText(p)));
        // "middle" is not an accepted position, so it is a usage error.
        Assert.Equal(2, (await Run(true, "number", P("n.pdf"), "--position", "middle", "--out", P("n2.pdf"))).Code);
    }

    [Fact]
    public async Task FillListsTheFields_FillsByName_AndReportsUnknownNames()
    {
        // The form has one text field, "Name", on page 1. --list prints name and type separated by
        // a tab.
        var form = File("form.pdf", Pdfs.Make(1, withForm: true));
        var list = await Run(true, "fill", form, "--list");
        Assert.Contains("Name\tText", list.Out);
        System.IO.File.WriteAllText(P("v.json"), """{"name": "Alice", "Nope": "x"}""");
        var fill = await Run(true, "fill", form, "--values", P("v.json"), "--out", P("f.pdf"));
        // The unknown name gives exit 1, not 2, and the file is still written with the names that
        // did match.
        Assert.Equal(1, fill.Code);
        Assert.Contains("No such field: Nope", fill.Err);
        Assert.Contains("Name\tText\tAlice", (await Run(true, "fill", P("f.pdf"), "--list")).Out);
    }

    [Fact]
    public async Task FlattenDrawsTheValuesAndRemovesTheForm()
    {
        var form = File("form.pdf", Pdfs.Make(1, withForm: true));
        System.IO.File.WriteAllText(P("v.json"), """{"Name": "Alice"}""");
        await Run(true, "fill", form, "--values", P("v.json"), "--out", P("f.pdf"));
        Assert.Equal(0, (await Run(true, "flatten", P("f.pdf"), "--out", P("flat.pdf"))).Code);
        using var doc = Pdfs.Open(P("flat.pdf"));
        // After flattening there is no /AcroForm in the catalog and no widget annotation on the
        // page. The value is drawn as page text instead.
        Assert.False(doc.Internals.Catalog.Elements.ContainsKey("/AcroForm"));
        Assert.Equal(0, doc.Pages[0].Annotations.Count);
        Assert.True(Pdfs.HasText(doc.Pages[0]));
        // A flattened file has no form left, so flattening it again is refused with 2.
        Assert.Equal(2, (await Run(true, "flatten", P("flat.pdf"), "--out", P("again.pdf"))).Code);
    }

    [Fact]
    public async Task SignImageStampsTheLastPageAtTheAnchorOrAtXAndY()
    {
        var a = File("a.pdf", Pdfs.Make(2));
        // A 200 by 100 picture drawn 40 wide is 20 high.
        var png = File("sig.png", Pdfs.Png(200, 100));
        Assert.Equal(0, (await Run(true, "sign-image", a, "--image", png, "--width", "40", "--out", P("s1.pdf"))).Code);
        Assert.Equal(0, (await Run(true, "sign-image", a, "--image", png, "--width", "40", "--x", "10", "--y", "20", "--out", P("s2.pdf"))).Code);
        // Page 0 must carry no Do operator (nothing is stamped there). The last cm matrix on page
        // 1 gives width, 0, 0, height, left, bottom.
        static double[] Placed(string path)
        {
            using var doc = Pdfs.Open(path);
            Assert.DoesNotContain(Pdfs.Operators(doc.Pages[0]), o => o.Name == "Do");
            return Pdfs.LastMatrix(doc.Pages[1]);
        }
        // With no position, the last page (102 wide) gets the picture at the bottom-right with a
        // 36-point margin: left = 102 - 36 - 40 = 26, bottom = 36.
        Assert.Equal(new double[] { 40, 0, 0, 20, 102 - 36 - 40, 36 }, Placed(P("s1.pdf")));
        // --x and --y are measured from the top-left, so y 20 on a 400-high page puts the bottom
        // at 400 - 20 - 20 = 360.
        Assert.Equal(new double[] { 40, 0, 0, 20, 10, 400 - 20 - 20 }, Placed(P("s2.pdf")));
    }

    [Fact]
    public async Task AnnotateAddsANoteAndAHighlightWhereAsked()
    {
        var a = File("a.pdf", Pdfs.Make(2));
        Assert.Equal(0, (await Run(true, "annotate", a, "--note", "hello", "--page", "2", "--x", "30", "--y", "50", "--out", P("n.pdf"))).Code);
        Assert.Equal(0, (await Run(true, "annotate", P("n.pdf"), "--highlight", "--page", "1", "--x", "10", "--y", "20", "--width", "50", "--height", "10", "--out", P("h.pdf"))).Code);
        using var doc = Pdfs.Open(P("h.pdf"));
        var note = doc.Pages[1].Annotations[0];
        Assert.Equal("/Text", note.Elements.GetName("/Subtype"));
        Assert.Equal("hello", note.Contents);
        // y 50 from the top is 350 in PDF units on a 400-high page. The note's 20-point square
        // hangs below and to the right of the point: (30,330) to (50,350).
        Assert.Equal(new PdfRectangle(new PdfSharp.Drawing.XPoint(30, 330), new PdfSharp.Drawing.XPoint(50, 350)), note.Rectangle);
        var mark = doc.Pages[0].Annotations[0];
        Assert.Equal("/Highlight", mark.Elements.GetName("/Subtype"));
        // The highlight's top is 400 - 20 = 380 and its bottom 380 - 10 = 370, spanning x 10 to
        // 60.
        Assert.Equal(new PdfRectangle(new PdfSharp.Drawing.XPoint(10, 370), new PdfSharp.Drawing.XPoint(60, 380)), mark.Rectangle);
        // A highlight with no position or size is a usage error.
        Assert.Equal(2, (await Run(true, "annotate", a, "--highlight", "--page", "1", "--out", P("bad.pdf"))).Code);
    }

    [Fact]
    public async Task ProtectEncrypts_UnprotectTakesThePasswordOff()
    {
        Assert.Equal(0, (await Run(true, "protect", File("a.pdf", Pdfs.Make(2)), "--user-password", "s3cret", "--no-print", "--out", P("p.pdf"))).Code);
        // Pdfs.Open passes an empty password, which does not open a file with a user password set.
        Assert.Throws<PdfReaderException>(() => Pdfs.Open(P("p.pdf")).Dispose());
        using (var locked = Pdfs.Open(P("p.pdf"), "s3cret")) Assert.False(locked.SecuritySettings.PermitPrint);
        Assert.Equal(0, (await Run(true, "unprotect", P("p.pdf"), "--password", "s3cret", "--out", P("u.pdf"))).Code);
        Assert.Equal(new[] { 1, 2 }, Pdfs.Widths(P("u.pdf")));
    }

    [Fact]
    public async Task ImagesWritesOnePngAPage()
    {
        // At 72 dpi one point is one pixel, so page 3 (103 by 400 points) renders at 103 x 400.
        // File names pad the page number to three digits.
        var r = await Run(true, "images", File("a.pdf", Pdfs.Make(3)), "--pages", "2-3", "--dpi", "72", "--out-dir", P("img"));
        Assert.Equal(0, r.Code);
        Assert.Equal(new[] { "a-page-002.png", "a-page-003.png" }, Directory.GetFiles(P("img")).Select(Path.GetFileName).Order());
        // The first four bytes are the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, System.IO.File.ReadAllBytes(Path.Combine(P("img"), "a-page-003.png"))[..4]);
        Assert.Contains("(103 x 400)", r.Out);
    }

    [Fact]
    public async Task ABatchRunsEveryMatchingFile_AndExits1WhenOneFails()
    {
        Directory.CreateDirectory(P("in"));
        System.IO.File.WriteAllBytes(Path.Combine(P("in"), "a.pdf"), Pdfs.Make(2));
        System.IO.File.WriteAllBytes(Path.Combine(P("in"), "b.pdf"), Pdfs.Make(1));
        System.IO.File.WriteAllText(Path.Combine(P("in"), "c.pdf"), "not a pdf");
        // A wildcard input makes this a batch. Each output keeps its input's file name inside
        // --out-dir.
        var r = await Run(true, "rotate", Path.Combine(P("in"), "*.pdf"), "--degrees", "180", "--out-dir", P("out"));
        // One unreadable file makes the run exit 1. The other two are still written, and the
        // summary counts both.
        Assert.Equal(1, r.Code);
        Assert.Contains("2 done, 1 failed.", r.Out);
        Assert.Contains("c.pdf: This file is not a PDF.", r.Err);
        using var b = Pdfs.Open(Path.Combine(P("out"), "b.pdf"));
        Assert.Equal(180, b.Pages[0].Rotate);
    }

    [Fact]
    public async Task TheFreeEditionRefusesPaidCommandsAndBatches()
    {
        var a = File("a.pdf", Pdfs.Make(1));
        // Each of these paid commands is refused before it writes anything.
        foreach (var args in new[] { new[] { "watermark", a, "--text", "X", "--out", P("w.pdf") }, new[] { "fill", a, "--list" }, new[] { "images", a, "--out-dir", P("img") } })
        {
            var r = await Run(false, args);
            Assert.Equal(2, r.Code);
            Assert.Contains("needs a license or the free 7-day trial", r.Err);
        }
        // A rotate on a wildcard is free as a command but refused as a batch.
        var batch = await Run(false, "rotate", Path.Combine(_dir, "*.pdf"), "--degrees", "90", "--out-dir", P("out"));
        Assert.Contains("Batch runs needs a license", batch.Err);
        // Neither the batch's folder nor the watermark's output may exist, so the refusals happen
        // before any output.
        Assert.False(Directory.Exists(P("out")) || System.IO.File.Exists(P("w.pdf")));
    }

    [Fact]
    public async Task LicenseStatusIsFree_TrialAndActivationAreRefused()
    {
        var status = await Run(false, "license", "status");
        Assert.Equal(0, status.Code);
        Assert.Contains("free edition", status.Out);
        // The email is checked before anything else, and a bad one is a usage error.
        var bad = await Run(false, "license", "trial", "not-an-email");
        Assert.Equal(2, bad.Code);
        Assert.Contains("'not-an-email' is not a valid email address.", bad.Err);
        // Even with a well-formed email, trial and activation exit 2 in this edition.
        var trial = await Run(false, "license", "trial", "a@b.example");
        Assert.Equal(2, trial.Code);
        Assert.Contains("stays the free edition", trial.Err);
        Assert.Equal(2, (await Run(false, "license", "activate", "KEY-1", "a@b.example")).Code);
        Assert.Contains("Type the license key.", (await Run(false, "license", "activate", " ", "a@b.example")).Err);
        // Missing arguments print the license subcommands' usage to error.
        Assert.Contains("Use: license status", (await Run(false, "license", "trial")).Err);
    }

    [Fact]
    public async Task APasswordComesFromTheOption_AnAtFile_OrTheEnvironment()
    {
        var locked = File("locked.pdf", Pdfs.Make(2, "pw"));
        // Only the first line of an "@" file is used as the password; the rest is ignored.
        System.IO.File.WriteAllText(P("pw.txt"), "pw\nignored");
        Assert.Equal(0, (await Run(false, "extract", locked, "--pages", "2", "--password", "pw", "--out", P("1.pdf"))).Code);
        Assert.Equal(0, (await Run(false, "extract", locked, "--pages", "2", "--password", "@" + P("pw.txt"), "--out", P("2.pdf"))).Code);
        // The variable is read only when no --password is given. The finally clears it so later
        // tests see no password.
        Environment.SetEnvironmentVariable("PAGEBENCH_PASSWORD", "pw");
        try { Assert.Equal(0, (await Run(false, "extract", locked, "--pages", "2", "--out", P("3.pdf"))).Code); }
        finally { Environment.SetEnvironmentVariable("PAGEBENCH_PASSWORD", null); }
        Assert.Equal(new[] { 2 }, Pdfs.Widths(P("3.pdf")));
    }

    [Fact]
    public async Task AMissingOrWrongPasswordIsRefused()
    {
        var locked = File("locked.pdf", Pdfs.Make(2, "pw"));
        // Missing and wrong passwords are both exit 2, with different messages.
        var missing = await Run(false, "rotate", locked, "--degrees", "90", "--out", P("r.pdf"));
        Assert.Equal(2, missing.Code);
        Assert.Contains("password-protected. Give its password.", missing.Err);
        var wrong = await Run(false, "rotate", locked, "--degrees", "90", "--password", "nope", "--out", P("r.pdf"));
        Assert.Equal(2, wrong.Code);
        Assert.Contains("The password does not open this PDF.", wrong.Err);
    }

    [Fact]
    public async Task TheInputIsNeverTheOutput_AndAnExistingOutputNeedsForce()
    {
        var a = File("a.pdf", Pdfs.Make(2));
        // "." in the path and "A.pdf" in a different case still name the input, so the paths are
        // compared after normalising and without regard to case.
        var same = await Run(false, "rotate", a, "--degrees", "90", "--out", Path.Combine(_dir, ".", "A.pdf"));
        Assert.Equal(2, same.Code);
        Assert.Contains("The output file is the input file.", same.Err);
        Assert.Contains("The output file is the input file.", (await Run(false, "merge", a, File("b.pdf", Pdfs.Make(1)), "--out", a)).Err);
        // An output that already exists is refused unless --force is given.
        File("out.pdf", Pdfs.Make(1));
        var exists = await Run(false, "rotate", a, "--degrees", "90", "--out", P("out.pdf"));
        Assert.Contains("already exists. Add --force", exists.Err);
        Assert.Equal(0, (await Run(false, "rotate", a, "--degrees", "90", "--out", P("out.pdf"), "--force")).Code);
        Assert.Equal(new[] { 1, 2 }, Pdfs.Widths(P("out.pdf")));
        // The forced run rewrote out.pdf from a, and a itself is unchanged.
        Assert.Equal(new[] { 1, 2 }, Pdfs.Widths(a));
    }
}
