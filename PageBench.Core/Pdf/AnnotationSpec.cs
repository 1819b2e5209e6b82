namespace PageBench.Core.Pdf;

/// <summary>What kind of mark to add.</summary>
public enum AnnotationKind
{
    /// <summary>A sticky-note pin that holds a comment.</summary>
    Note,

    /// <summary>A coloured rectangle behind a region.</summary>
    Highlight
}

/// <summary>
/// One annotation request. Coordinates are in the page's visual space:
/// points, origin at the top-left of the page as shown in the viewer,
/// already corrected for /Rotate.
/// </summary>
public sealed record AnnotationSpec(
    AnnotationKind Kind,
    int Page,
    double X,
    double Y,
    double Width = 0,
    double Height = 0,
    string Text = "",
    string Author = "",
    string Color = "FFEB3B");
