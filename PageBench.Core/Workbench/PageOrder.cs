using PageBench.Core.Pdf;

namespace PageBench.Core.Workbench;

/// <summary>
/// New page layouts for the page grid. A layout lists the current 0-based page indexes in their
/// new order: [1, 0, 2] puts page 2 first.
/// </summary>
public static class PageOrder
{
    /// <summary>
    /// Each selected page swaps with the unselected page before it (<paramref name="direction"/>
    /// -1) or after it (+1), so a block of selected pages moves as one. A page at the edge stays,
    /// and so do the selected pages stacked against it. Null when no page can move.
    /// </summary>
    public static int[]? Step(int pageCount, IReadOnlyCollection<int> selected, int direction)
    {
        var layout = Enumerable.Range(0, pageCount).ToArray();
        var moving = new HashSet<int>(selected);
        var moved = false;
        // The leading page of a block moves first, which makes room for the one behind it.
        var order = direction < 0 ? Enumerable.Range(0, pageCount) : Enumerable.Range(0, pageCount).Reverse();
        foreach (var i in order)
        {
            var j = i + Math.Sign(direction);
            if (!moving.Contains(layout[i]) || j < 0 || j >= pageCount || moving.Contains(layout[j])) continue;
            (layout[i], layout[j]) = (layout[j], layout[i]);
            moved = true;
        }
        return moved ? layout : null;
    }

    /// <summary>
    /// The selected pages, in their order, moved together to <paramref name="insertion"/>: the
    /// index of the page they are dropped before, or the page count for the end. Null when
    /// nothing would change.
    /// </summary>
    public static int[]? MoveTo(int pageCount, IReadOnlyCollection<int> moving, int insertion)
    {
        var set = new HashSet<int>(moving);
        var layout = Enumerable.Range(0, pageCount).Where(i => !set.Contains(i)).ToList();
        // The drop's place among the pages that stay where they are.
        layout.InsertRange(insertion - set.Count(i => i < insertion), set.OrderBy(i => i));
        return layout.SequenceEqual(Enumerable.Range(0, pageCount)) ? null : layout.ToArray();
    }

    /// <summary>The layout as the order PdfEngine.Reorder takes: 1-based pages, "3,1-2".</summary>
    public static string ToSpec(IReadOnlyList<int> layout) => PageSpec.Describe(layout);

    /// <summary>Where the moved pages stand in the new layout, ascending.</summary>
    public static IReadOnlyCollection<int> SelectionAfter(int[] layout, IEnumerable<int> moving)
        => moving.Select(page => Array.IndexOf(layout, page)).OrderBy(i => i).ToList();

    /// <summary>
    /// One page once <paramref name="deleted"/> are gone: the page that followed the first of
    /// them, or the new last page when nothing followed.
    /// </summary>
    public static IReadOnlyCollection<int> SelectionAfterDelete(int pageCount, IReadOnlyCollection<int> deleted)
        => new[] { Math.Min(deleted.Min(), pageCount - deleted.Count - 1) };
}
