using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Fonts;

namespace PageBench.Core.Pdf;

/// <summary>
/// The one place the PDF library is opened, so every caller gets the same password and
/// damage behaviour. Nothing here touches the UI.
/// </summary>
public static class PdfIo
{
    /// <summary>
    /// FontLock guards _fontsReady so that concurrent callers run the font setup only once per
    /// process.
    /// </summary>
    private static readonly object FontLock = new();
    private static bool _fontsReady;

    /// <summary>
    /// Lets PDFsharp use the installed Windows fonts so the text we draw
    /// renders on every machine. Safe to call more than once.
    /// </summary>
    public static void EnsureFonts()
    {
        lock (FontLock)
        {
            if (_fontsReady) return;
            try
            {
                // If this assignment throws for any reason other than an already-set resolver, the
                // exception escapes and _fontsReady stays false, so the next call tries again.
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            }
            catch (InvalidOperationException) when (GlobalFontSettings.FontResolver is not null || GlobalFontSettings.FallbackFontResolver is not null)
            {
                // A font resolver is already set somewhere else in this process.
            }
            // Set only after the assignment succeeded or a resolver was already present.
            _fontsReady = true;
        }
    }

    /// <summary>Opens a PDF from bytes. <paramref name="mode"/> decides whether we may rewrite it.</summary>
    /// <exception cref="PdfEngineException">The bytes are not a PDF, the password is missing or wrong, or the file cannot be read.</exception>
    public static PdfDocument Open(byte[] data, string? password, PdfDocumentOpenMode mode)
    {
        ArgumentNullException.ThrowIfNull(data);
        EnsureFonts();
        // The header check runs before PdfReader so that non-PDF bytes report NotAPdf instead of
        // Damaged.
        if (!LooksLikePdf(data))
        {
            throw new PdfEngineException(PdfFailure.NotAPdf, "This file is not a PDF.");
        }

        try
        {
            var stream = new MemoryStream(data);
            // A null password is passed as an empty string.
            return PdfReader.Open(stream, password ?? "", mode);
        }
        catch (PdfReaderException ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            // A password failure is recognised only by the word "password" in the reader's
            // message. An empty or null password means PasswordRequired; any other password means
            // WrongPassword.
            throw new PdfEngineException(
                string.IsNullOrEmpty(password) ? PdfFailure.PasswordRequired : PdfFailure.WrongPassword,
                string.IsNullOrEmpty(password)
                    ? "This PDF is password-protected. Give its password."
                    : "The password does not open this PDF.",
                ex);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not PdfEngineException)
        {
            // Every other failure except OutOfMemoryException becomes Damaged. Excluding
            // PdfEngineException keeps the NotAPdf error thrown above from being wrapped again.
            throw new PdfEngineException(
                PdfFailure.Damaged,
                "This PDF could not be read. It may be damaged or use a feature PageBench does not support.",
                ex);
        }
    }

    /// <summary>True when the bytes contain an /Encrypt entry.</summary>
    public static bool HasEncryptEntry(byte[] data)
        => System.Text.Encoding.Latin1.GetString(data).Contains("/Encrypt", StringComparison.Ordinal);

    /// <summary>True when a "%PDF-" header appears within the first 1024 bytes.</summary>
    public static bool LooksLikePdf(byte[] data)
    {
        int limit = Math.Min(data.Length, 1024);
        // Stopping at i + 4 < limit keeps data[i + 4] in range, so the whole five-byte header must
        // lie in the first 1024 bytes. Input shorter than 5 bytes returns false.
        for (int i = 0; i + 4 < limit; i++)
        {
            if (data[i] == (byte)'%' && data[i + 1] == (byte)'P' && data[i + 2] == (byte)'D'
                && data[i + 3] == (byte)'F' && data[i + 4] == (byte)'-')
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The page's width and height as shown, swapped when it is rotated by 90 or 270 degrees.</summary>
    public static (double Width, double Height) VisualSize(PdfPage page)
    {
        double w = page.Width.Point, h = page.Height.Point;
        // Rot folds negative values first. For example, -90 gives ((-90 % 360) + 360) % 360 = 270,
        // so the width and height still swap.
        return Rot(page) is 90 or 270 ? (h, w) : (w, h);
    }

    /// <summary>The page rotation, folded to 0, 90, 180 or 270.</summary>
    public static int Rot(PdfPage page) => ((page.Rotate % 360) + 360) % 360;

    /// <summary>Sets the transform so draw calls take visual coordinates: origin top-left, y down.</summary>
    /// <returns>The visual width and height.</returns>
    public static (double Width, double Height) UseVisualSpace(XGraphics gfx, PdfPage page)
    {
        double pw = page.Width.Point, ph = page.Height.Point;
        // Each case pairs a translation with its rotation. Rotation alone turns the drawing about
        // the origin and off the page.
        switch (Rot(page))
        {
            case 90:
                gfx.TranslateTransform(0, ph);
                gfx.RotateTransform(-90);
                return (ph, pw);
            case 180:
                gfx.TranslateTransform(pw, ph);
                gfx.RotateTransform(180);
                return (pw, ph);
            case 270:
                gfx.TranslateTransform(pw, 0);
                gfx.RotateTransform(90);
                return (ph, pw);
            default:
                return (pw, ph);
        }
    }

    /// <summary>Inverse of the display transform: visual point to PDF user space.</summary>
    public static (double X, double Y) VisualToPdf(PdfPage page, double vx, double vy)
    {
        double w = page.Width.Point, h = page.Height.Point;
        // Undoes the rotation. For example, at 90 degrees on a page with h = 792, visual (100, 50)
        // becomes (50, 692).
        var (ux, uy) = Rot(page) switch
        {
            90 => (vy, h - vx),
            180 => (w - vx, h - vy),
            270 => (w - vy, vx),
            _ => (vx, vy)
        };
        var box = page.MediaBox;
        // Flips y, because PDF user space grows upward, and offsets by the MediaBox corner.
        // Continuing the example with the MediaBox at (0, 0): 0 + (792 - 692) = 100.
        return (box.X1 + ux, box.Y1 + (h - uy));
    }

    /// <summary>Renders the document to bytes.</summary>
    public static byte[] Save(PdfDocument doc)
    {
        using var stream = new MemoryStream();
        // Passing false leaves the stream open for ToArray; the using statement disposes it
        // afterwards.
        doc.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>Strips the PDF's encryption so the saved file opens without a password.</summary>
    public static void DropEncryption(PdfDocument doc)
    {
        if (doc.SecuritySettings.IsEncrypted || doc.SecurityHandler is not null)
        {
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
        }
    }

    /// <summary>Page count without keeping the document open.</summary>
    public static int PageCount(byte[] data, string? password)
    {
        // Import mode is enough for counting pages. The document is disposed before returning, and
        // Open's PdfEngineException failures pass through unchanged.
        using var doc = Open(data, password, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }
}
