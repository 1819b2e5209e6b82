namespace PageBench.Core.Pdf;

/// <summary>Where an overlay sits on a page: three across the bottom and three across the top.</summary>
public enum Corner
{
    /// <summary>
    /// BottomCenter is 0, the default value of an unset Corner.
    /// </summary>
    BottomCenter,
    BottomLeft,
    BottomRight,
    TopCenter,
    TopLeft,
    TopRight
}
