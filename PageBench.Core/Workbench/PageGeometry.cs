using PageBench.Core.Pdf;

namespace PageBench.Core.Workbench;

/// <summary>
/// Between a picture of a page and the page itself. The window reports clicks and drags as
/// fractions of the page as shown (0 to 1 across and down); the engine's AnnotationSpec and
/// StampImageOptions take points in that same shown space: origin at the top-left, y down,
/// /Rotate already applied.
/// </summary>
public static class PageGeometry
{
    /// <summary>The largest rectangle of the picture's shape that fits the box, centred in it.</summary>
    public static (double X, double Y, double Width, double Height) FitInside(double boxWidth, double boxHeight, double width, double height)
    {
        if (boxWidth <= 0 || boxHeight <= 0 || width <= 0 || height <= 0) return (0, 0, 0, 0);
        var scale = Math.Min(boxWidth / width, boxHeight / height);
        return ((boxWidth - width * scale) / 2, (boxHeight - height * scale) / 2, width * scale, height * scale);
    }

    /// <summary>A point given as fractions of the shown page, in points from its top-left corner.</summary>
    public static (double X, double Y) ToPoints(PdfPageInfo page, double fx, double fy)
    {
        var (w, h) = Shown(page);
        return (fx * w, fy * h);
    }

    /// <summary>A dragged rectangle, its corners in either order, as the X, Y, width and height a highlight takes.</summary>
    public static (double X, double Y, double Width, double Height) RectToPoints(PdfPageInfo page, double fx0, double fy0, double fx1, double fy1)
    {
        var (x0, y0) = ToPoints(page, Math.Min(fx0, fx1), Math.Min(fy0, fy1));
        var (x1, y1) = ToPoints(page, Math.Max(fx0, fx1), Math.Max(fy0, fy1));
        return (x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// The top-left corner that centres a picture <paramref name="width"/> points wide, and
    /// <paramref name="ratio"/> times as tall, on the point; moved in where it would hang off the page.
    /// </summary>
    public static (double X, double Y) CentreOn(PdfPageInfo page, double x, double y, double width, double ratio)
    {
        var (w, h) = Shown(page);
        var height = width * ratio;
        return (Math.Clamp(x - width / 2, 0, Math.Max(0, w - width)), Math.Clamp(y - height / 2, 0, Math.Max(0, h - height)));
    }

    /// <summary>The page's size as shown: a page turned by 90 or 270 degrees shows its height across.</summary>
    private static (double Width, double Height) Shown(PdfPageInfo page)
        => page.Rotation is 90 or 270 ? (page.HeightPoints, page.WidthPoints) : (page.WidthPoints, page.HeightPoints);
}
