namespace PageBench.Core.Pdf;

/// <summary>watermarks every selected page with a rotated, translucent text stamp.</summary>
public sealed record WatermarkOptions(string Text, string? Pages = null, double Opacity = 0.25, double AngleDegrees = 45, double FontSize = 0, string Color = "808080", bool Behind = false);

/// <summary>numbers selected pages in a corner with a {n}/{total} format. StartAt is the first printed number.</summary>
public sealed record PageNumberOptions(string? Pages = null, Corner Position = Corner.BottomCenter, string Format = "Page {n} of {total}", int StartAt = 1, double FontSize = 10, double Margin = 24);

/// <summary>places an image (PNG/JPEG) onto each selected page - a logo, signature or seal.</summary>
public sealed record StampImageOptions(string? Pages = null, Corner Anchor = Corner.BottomRight, double? X = null, double? Y = null, double Width = 140, double Margin = 36);
