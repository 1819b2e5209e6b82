using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;

namespace PageBench.Core.Pdf;

/// <summary>
/// A highlight annotation built on PDFsharp's base annotation type.
/// </summary>
internal sealed class HighlightAnnotation : PdfAnnotation
{
    /// <summary>Creates a highlight annotation in <paramref name="document"/>.</summary>
    public HighlightAnnotation(PdfDocument document) : base(document) { }

}
