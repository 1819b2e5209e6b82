/*
 * Parse turns a page list into zero-based indices in the order written. Null or "all" means every
 * page. Words are trimmed and case-insensitive, empty items are skipped, and descending ranges run
 * backwards. Errors are PdfEngineException with a Failure kind. Describe joins only ascending
 * consecutive runs back into one-based ranges.
 */
using PageBench.Core.Pdf;

namespace PageBench.Tests;

/// <summary>The page-list grammar every command and the window rest on.</summary>
public sealed class PageSpecTests
{
    /// <summary>
    /// On 5 pages, "Even,first,last" gives 1,3 then 0 then 4. Repeats are kept by default.
    /// </summary>
    [Theory]
    [InlineData(null, new[] { 0, 1, 2, 3, 4 })]
    [InlineData(" ALL ", new[] { 0, 1, 2, 3, 4 })]
    [InlineData("2, ,5", new[] { 1, 4 })]
    [InlineData("4-end", new[] { 3, 4 })]
    [InlineData("3-1", new[] { 2, 1, 0 })]
    [InlineData("odd", new[] { 0, 2, 4 })]
    [InlineData("Even,first,last", new[] { 1, 3, 0, 4 })]
    [InlineData("1-2,2", new[] { 0, 1, 1 })]
    public void ParseGivesZeroBasedPagesInTheOrderWritten(string? spec, int[] expected)
        => Assert.Equal(expected, PageSpec.Parse(spec, 5));

    /// <summary>
    /// "0" is a number but no page, so it fails as OutOfRange rather than BadArgument.
    /// </summary>
    [Theory]
    [InlineData(",", PdfFailure.BadArgument, "selects no pages")]
    [InlineData("-3", PdfFailure.BadArgument, "is not a page number")]
    [InlineData("2-x", PdfFailure.BadArgument, "is not a page number")]
    [InlineData("0", PdfFailure.OutOfRange, "Page 0 does not exist")]
    [InlineData("4-6", PdfFailure.OutOfRange, "the document has 5 pages")]
    public void ParseRefusesWhatIsNotAPageOfTheDocument(string spec, PdfFailure failure, string message)
    {
        var ex = Assert.Throws<PdfEngineException>(() => PageSpec.Parse(spec, 5));
        Assert.Equal(failure, ex.Failure);
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void RepeatsFailOnlyWhenNotAllowed_AndAnEmptyDocumentHasNoPages()
    {
        // Page 2 appears in "1-3" and again on its own.
        Assert.Contains("more than once", Assert.Throws<PdfEngineException>(() => PageSpec.Parse("1-3,2", 5, allowRepeats: false)).Message);
        Assert.Throws<PdfEngineException>(() => PageSpec.Parse(null, 0));
    }

    /// <summary>
    /// 4,5,6 become "5-7". 2 then 1 descends and stays separate.
    /// </summary>
    [Fact]
    public void DescribeMergesAscendingRunsOnly()
        => Assert.Equal("5-7,1,3,2", PageSpec.Describe(new[] { 4, 5, 6, 0, 2, 1 }));
}
