/*
 * Runs the window's jobs without the window. DocumentSession holds the current PDF bytes, its
 * password, path and dirty flag, and an undo stack. Apply takes a label and a function from
 * (bytes, password) to new bytes, and each call can be undone in turn. PageOrder turns a selection
 * and a move into a full page layout, which ToSpec hands to PdfEngine.Reorder, and SelectionAfter
 * says where the moved pages landed. PageGeometry turns fractions of the shown page into PDF
 * points for notes, highlights and stamps.
 */
using PageBench.Core.Pdf;
using PageBench.Core.Workbench;
using PdfSharp.Pdf;

namespace PageBench.Tests;

/// <summary>The window's jobs, through the session, page order and geometry as MainForm joins them.</summary>
public sealed class WorkbenchTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pagebench-work-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string P(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Each call overwrites doc.pdf in the test's folder.
    /// </summary>
    private DocumentSession OpenNew(int pages, string? password = null)
    {
        File.WriteAllBytes(P("doc.pdf"), Pdfs.Make(pages, password));
        return DocumentSession.Open(P("doc.pdf"), password);
    }

    /// <summary>
    /// The session's bytes are written to disk so Pdfs.Widths can read them, with the session's
    /// password if it has one.
    /// </summary>
    private int[] Widths(DocumentSession doc)
    {
        File.WriteAllBytes(P("check.pdf"), doc.Data);
        return Pdfs.Widths(P("check.pdf"), doc.Password);
    }

    [Fact]
    public void OpeningAProtectedFileAsksForItsPassword()
    {
        File.WriteAllBytes(P("locked.pdf"), Pdfs.Make(2, "pw"));
        // No password and a wrong password fail with different Failure kinds. Opening does not
        // make the session dirty.
        Assert.Equal(PdfFailure.PasswordRequired, Assert.Throws<PdfEngineException>(() => DocumentSession.Open(P("locked.pdf"), null)).Failure);
        Assert.Equal(PdfFailure.WrongPassword, Assert.Throws<PdfEngineException>(() => DocumentSession.Open(P("locked.pdf"), "nope")).Failure);
        var doc = DocumentSession.Open(P("locked.pdf"), "pw");
        Assert.Equal((2, true, false, "pw"), (doc.PageCount, doc.OpenedProtected, doc.Dirty, doc.Password));
    }

    [Fact]
    public void RotateChangesTheDocument_AndUndoBringsBackTheBytesBefore()
    {
        var doc = OpenNew(3);
        var (before, revision) = (doc.Data, doc.Revision);
        // Describe([0,2]) is "1,3", so pages 1 and 3 turn by 90 degrees.
        doc.Apply("rotate", (d, pw) => PdfEngine.Rotate(d, PageSpec.Describe(new[] { 0, 2 }), 90, pw));
        Assert.True(doc.Dirty && doc.CanUndo);
        Assert.Equal("rotate", doc.UndoLabel);
        Assert.NotEqual(revision, doc.Revision);
        using (var rotated = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(doc.Data)))
            Assert.Equal(new[] { 90, 0, 90 }, rotated.Pages.Cast<PdfPage>().Select(p => p.Rotate));
        doc.Apply("delete", (d, pw) => PdfEngine.Delete(d, "1", pw));
        // Undo runs newest first: it brings back the 3 pages, and "rotate" becomes the next label.
        doc.Undo();
        Assert.Equal((3, "rotate"), (doc.PageCount, doc.UndoLabel));
        doc.Undo();
        // After undoing everything, Data is the very array from before the first Apply, and the
        // session is clean again.
        Assert.Same(before, doc.Data);
        Assert.False(doc.Dirty || doc.CanUndo);
    }

    [Theory]
    [InlineData(new[] { 3, 4 }, 2)]
    [InlineData(new[] { 1 }, 1)]
    public void DeleteSelectsThePageThatTookTheFirstDeletedPlace(int[] selected, int expected)
    {
        var doc = OpenNew(5);
        doc.Apply("delete", (d, pw) => PdfEngine.Delete(d, PageSpec.Describe(selected), pw));
        // Deleting indices 3 and 4 of 5 leaves nothing at index 3, so the selection falls back to
        // the last page, 2. Deleting index 1 selects index 1, where old page 3 now sits.
        Assert.Equal(new[] { expected }, PageOrder.SelectionAfterDelete(5, selected));
        Assert.Equal(5 - selected.Length, doc.PageCount);
    }

    [Fact]
    public void MoveUpAndDownStepTheSelectedPagesAsABlock()
    {
        var doc = OpenNew(5);
        // Moving indices 2 and 3 up one gives the layout 0,2,3,1,4, read back as pages 1,3,4,2,5.
        // The block now sits at 1 and 2.
        var up = PageOrder.Step(5, new[] { 2, 3 }, -1)!;
        doc.Apply("move pages", (d, pw) => PdfEngine.Reorder(d, PageOrder.ToSpec(up), pw));
        Assert.Equal(new[] { 1, 3, 4, 2, 5 }, Widths(doc));
        Assert.Equal(new[] { 1, 2 }, PageOrder.SelectionAfter(up, new[] { 2, 3 }));
        // Down one, 0,1 and 3 each pass the page after them: 2,0,1,4,3.
        Assert.Equal(new[] { 2, 0, 1, 4, 3 }, PageOrder.Step(5, new[] { 0, 1, 3 }, 1));
        // A block already at the top, or a page already last, cannot step, and Step returns null.
        Assert.Null(PageOrder.Step(5, new[] { 0, 1 }, -1));
        Assert.Null(PageOrder.Step(5, new[] { 4 }, 1));
    }

    [Fact]
    public void ADragMovesThePagesBeforeTheDropPlace()
    {
        var doc = OpenNew(5);
        // Index 4 is a place in the old layout: pages 0 and 1 go before old index 4, giving
        // 2,3,0,1,4.
        var layout = PageOrder.MoveTo(5, new[] { 0, 1 }, 4)!;
        doc.Apply("move pages", (d, pw) => PdfEngine.Reorder(d, PageOrder.ToSpec(layout), pw));
        Assert.Equal(new[] { 3, 4, 1, 2, 5 }, Widths(doc));
        Assert.Equal(new[] { 2, 3 }, PageOrder.SelectionAfter(layout, new[] { 0, 1 }));
        // 5 is the place after the last page. Dropping at 3, just after the block 1,2, changes
        // nothing and gives null.
        Assert.Equal(new[] { 0, 1, 2, 4, 3 }, PageOrder.MoveTo(5, new[] { 3 }, 5));
        Assert.Null(PageOrder.MoveTo(5, new[] { 1, 2 }, 3));
    }

    [Fact]
    public void SaveWritesTheChangeAndTheFileReopensWithIt()
    {
        var doc = OpenNew(2);
        doc.Apply("rotate", (d, pw) => PdfEngine.Rotate(d, "2", 180, pw));
        // The suffix goes after the stem in the same folder. Save then adopts the new path and
        // clears Dirty.
        var target = FileNames.Suggest(doc.Path!, "edited");
        Assert.Equal(P("doc-edited.pdf"), target);
        doc.Save(target);
        Assert.Equal((target, false), (doc.Path, doc.Dirty));
        Assert.Equal(180, PdfEngine.Info(File.ReadAllBytes(target)).Pages[1].Rotation);
    }

    [Fact]
    public void AddFilesMergesOntoTheEndOfAProtectedDocument()
    {
        var doc = OpenNew(2, "pw");
        var added = new[] { new MergeInput(Pdfs.Make(3), null, null) };
        // The session's bytes go first with its password, and the new file is appended. The merged
        // output carries no password, so the session's becomes null, but OpenedProtected still
        // records how the file was opened.
        doc.Apply("add files", (d, pw) => PdfEngine.Merge(new[] { new MergeInput(d, null, pw) }.Concat(added).ToArray()));
        Assert.Equal(new[] { 1, 2, 1, 2, 3 }, Widths(doc));
        Assert.Null(doc.Password);
        Assert.True(doc.OpenedProtected);
    }

    [Fact]
    public void SeveralFilesOpenAsOneUntitledDocument()
    {
        // A session built from bytes alone, with its path forgotten, is an untitled document that
        // counts as unsaved.
        var doc = new DocumentSession(PdfEngine.Merge(new[] { new MergeInput(Pdfs.Make(1)), new MergeInput(Pdfs.Make(2)) }));
        doc.ForgetPath();
        Assert.Equal((3, null, true), (doc.PageCount, doc.Path, doc.Dirty));
    }

    [Fact]
    public void ProtectSetsThePassword_RemovingItTakesItOff()
    {
        var doc = OpenNew(2);
        var options = new ProtectOptions("s3cret");
        // passwordAfter tells the session which password the new bytes need.
        doc.Apply("protect", (d, pw) => PdfEngine.Protect(d, options, pw), passwordAfter: options.UserPassword);
        Assert.True(PdfEngine.NeedsPassword(doc.Data));
        Assert.Equal("s3cret", doc.Password);
        doc.Apply("rotate", (d, pw) => PdfEngine.Rotate(d, "1", 90, pw), passwordAfter: null);
        // The undo brings back the protected bytes, and the session again holds their password,
        // which Unprotect then takes off.
        doc.Undo();
        var pw = doc.Password!;
        doc.Apply("remove password", (d, _) => PdfEngine.Unprotect(d, pw));
        Assert.False(PdfEngine.NeedsPassword(doc.Data));
        Assert.Null(doc.Password);
    }

    [Fact]
    public void ExtractAndSplitWriteNewFilesAndLeaveTheDocumentAsItWas()
    {
        var doc = OpenNew(4);
        // Extract and split return new bytes only. The session's data is untouched, so Dirty stays
        // false.
        File.WriteAllBytes(FileNames.Suggest(doc.Path!, "extract"), PdfEngine.Extract(doc.Data, PageSpec.Describe(new[] { 1, 3 }), doc.Password));
        Assert.Equal(new[] { 2, 4 }, Pdfs.Widths(P("doc-extract.pdf")));
        var parts = PdfEngine.SplitByRanges(doc.Data, "1-3;4", doc.Password);
        Assert.Equal(new[] { "pages-1-3", "page-4" }, parts.Select(p => FileNames.Safe(p.Label)));
        // Safe turns ":" and "/" into "-" and trims spaces and dots at the ends.
        Assert.Equal("a-b-c", FileNames.Safe(" a:b/c. "));
        Assert.False(doc.Dirty);
    }

    /// <summary>
    /// A 200 by 400 page 1 with the given rotation.
    /// </summary>
    private static PdfPageInfo Page(int rotation) => new(1, 200, 400, rotation);

    [Fact]
    public void ANoteLandsWhereThePageWasClicked_OnARotatedPageToo()
    {
        var doc = new DocumentSession(PdfEngine.Rotate(Pdfs.Make(1), "1", 90));
        // Turned 90 degrees, the page is shown 400 wide and 200 high, so 0.25 across and 0.5 down
        // is (100, 100) on the screen.
        var (x, y) = PageGeometry.ToPoints(Page(90), 0.25, 0.5);
        Assert.Equal((100, 100), (x, y));
        doc.Apply("note", (d, pw) => PdfEngine.Annotate(d, new[] { new AnnotationSpec(AnnotationKind.Note, 1, x, y, 0, 0, "hi") }, pw));
        File.WriteAllBytes(P("note.pdf"), doc.Data);
        using var saved = Pdfs.Open(P("note.pdf"));
        // Shown 90 degrees clockwise, the page's lower-left corner is at the top-left of the screen:
        // a point shown at (x, y) is (y, x) on the page. The note's icon hangs below that point.
        var rect = saved.Pages[0].Annotations[0].Rectangle;
        // X1 and Y2 are the icon's top-left corner, which sits at the clicked point.
        Assert.Equal((100, 100), (rect.X1, rect.Y2));
    }

    [Fact]
    public void AHighlightCoversTheDraggedRectangle_WhicheverWayItWasDragged()
    {
        var doc = new DocumentSession(Pdfs.Make(1));
        // The two fraction pairs are corners dragged from bottom-right to top-left. On a 101 by
        // 400 page, x runs 0.25 to 0.75 (25.25 to 75.75), and y 0.25 to 0.5 from the top becomes
        // 300 down to 200 in PDF units.
        var (x, y, w, h) = PageGeometry.RectToPoints(new PdfPageInfo(1, 101, 400, 0), 0.75, 0.5, 0.25, 0.25);
        doc.Apply("highlight", (d, pw) => PdfEngine.Annotate(d, new[] { new AnnotationSpec(AnnotationKind.Highlight, 1, x, y, w, h) }, pw));
        File.WriteAllBytes(P("mark.pdf"), doc.Data);
        using var saved = Pdfs.Open(P("mark.pdf"));
        var rect = saved.Pages[0].Annotations[0].Rectangle;
        Assert.Equal((25.25, 200, 75.75, 300), (rect.X1, rect.Y1, rect.X2, rect.Y2));
    }

    [Fact]
    public void ASignatureIsCentredWhereClicked_AndKeptOnThePage()
    {
        var info = new PdfPageInfo(1, 101, 400, 0);
        var (x, y) = PageGeometry.ToPoints(info, 0.5, 0.5);
        // CentreOn gives the top-left for a picture 40 wide with height ratio 0.5 (20 high), so
        // the picture's centre is the clicked point (50.5, 200).
        var (left, top) = PageGeometry.CentreOn(info, x, y, 40, 0.5);
        var stamped = PdfEngine.StampImage(Pdfs.Make(1), Pdfs.Png(200, 100), new StampImageOptions("1", Corner.BottomRight, left, top, 40, 36));
        File.WriteAllBytes(P("sig.pdf"), stamped);
        using var saved = Pdfs.Open(P("sig.pdf"));
        var cm = Pdfs.LastMatrix(saved.Pages[0]);
        // Explicit left and top win over the BottomRight corner: the matrix's left plus half its
        // width, and bottom plus half its height, land on the click.
        Assert.Equal((50.5, 200), (cm[4] + cm[0] / 2, cm[5] + cm[3] / 2));
        // A click at the page's bottom-left corner is pulled in so the 40 by 20 picture stays on
        // the page: left 0, top 400 - 20.
        Assert.Equal((0, 380), PageGeometry.CentreOn(info, 0, 400, 40, 0.5));
    }

    [Fact]
    public void FitInsideLetterboxesThePicture()
    {
        // The arguments are box width and height, then picture width and height. A 200 by 100
        // picture scales by 0.5 to 100 by 50, centred with a 25 gap above. A 10 by 20 picture
        // scales by 3 to 30 by 60, with 35 on each side.
        Assert.Equal((0, 25, 100, 50), PageGeometry.FitInside(100, 100, 200, 100));
        Assert.Equal((35, 0, 30, 60), PageGeometry.FitInside(100, 60, 10, 20));
        // A negative box width yields an empty rectangle.
        Assert.Equal((0, 0, 0, 0), PageGeometry.FitInside(-16, 10, 10, 20));
    }
}
