using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace PageBench.Tests;

/// <summary>PDFs and pictures the tests make, and ways to read the results back.</summary>
internal static class Pdfs
{
    /// <summary>Settings, licence and update choices go to a folder of the test run's own.</summary>
    [ModuleInitializer]
    internal static void KeepDataInATempFolder()
        => Environment.SetEnvironmentVariable("PAGEBENCH_DATA", Directory.CreateTempSubdirectory("pagebench-data-").FullName);

    /// <summary>Page i (1-based) is 100 + i points wide, so the page order reads back from the widths.</summary>
    public static byte[] Make(int pages, string? password = null, bool withForm = false)
    {
        using var doc = new PdfDocument();
        for (var i = 1; i <= pages; i++)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(100 + i);
            page.Height = XUnit.FromPoint(400);
        }
        if (withForm)
        {
            var field = new PdfDictionary(doc);
            field.Elements.SetName("/Type", "/Annot");
            field.Elements.SetName("/Subtype", "/Widget");
            field.Elements.SetName("/FT", "/Tx");
            field.Elements.SetString("/T", "Name");
            field.Elements.SetString("/DA", "/Helv 12 Tf 0 g");
            field.Elements.SetRectangle("/Rect", new PdfRectangle(new XPoint(10, 300), new XPoint(90, 320)));
            doc.Internals.AddObject(field);
            doc.Pages[0].Elements["/Annots"] = new PdfArray(doc, field.Reference!);
            var form = new PdfDictionary(doc);
            form.Elements["/Fields"] = new PdfArray(doc, field.Reference!);
            doc.Internals.AddObject(form);
            doc.Internals.Catalog.Elements["/AcroForm"] = form.Reference;
        }
        if (password is not null) doc.SecuritySettings.UserPassword = password;
        using var stream = new MemoryStream();
        doc.Save(stream);
        return stream.ToArray();
    }

    public static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Blue);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    public static PdfDocument Open(string path, string? password = null)
        => PdfReader.Open(path, password ?? "", PdfDocumentOpenMode.Modify);

    public static int[] Widths(string path, string? password = null)
    {
        using var doc = Open(path, password);
        return doc.Pages.Cast<PdfPage>().Select(p => (int)Math.Round(p.Width.Point) - 100).ToArray();
    }

    /// <summary>The operators of a page's content, with their operands.</summary>
    public static List<COperator> Operators(PdfPage page)
        => ContentReader.ReadContent(page).OfType<COperator>().ToList();

    /// <summary>The last matrix a page's content sets: for a stamped picture its width, height and lower-left corner.</summary>
    public static double[] LastMatrix(PdfPage page)
        => Operators(page).Last(o => o.Name == "cm").Operands.Select(v => v is CInteger i ? i.Value : ((CReal)v).Value).ToArray();

    public static bool HasText(PdfPage page) => Operators(page).Any(o => o.Name is "Tj" or "TJ");
}
