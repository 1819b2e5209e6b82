namespace PageBench.Core.Pdf;

/// <summary>Informații despre o pagină PDF după număr.</summary>
public sealed record PdfPageInfo(int Number, double WidthPoints, double HeightPoints, int Rotation);
