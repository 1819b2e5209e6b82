using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using System.Security.Cryptography;
using PdfSharp.Fonts;

namespace PageBench.Core.Pdf;

/// <summary>
/// A highlight annotation built on PDFsharp's base annotation type.
/// </summary>
internal sealed class HighlightAnnotation : PdfAnnotation
{
    /// <summary>Creates a highlight annotation in <paramref name="document"/>.</summary>
    public HighlightAnnotation(PdfDocument document) : base(document) { }

}
