using PDFtoImage;
using SkiaSharp;
using Conv = PDFtoImage.Conversion;

namespace PageBench.Core.Pdf;

/// <summary>What a page is drawn into.</summary>
public sealed record RenderedPage(int PageNumber, int Width, int Height, byte[] PngBytes);

/// <summary>How the PDF is drawn.</summary>
public static class PageRenderer
{
	/// <summary>How many pages the PDF has - the rule every page number rests on.</summary>
	public static int PageCount(byte[] data, string? password = null)
	{
		using var reader = new MemoryStream(data);
		try
		{
			// A blank password is passed as no password, so an empty field and a missing one ask
			// the same thing.
			return Conv.GetPageCount(reader, leaveOpen: true, string.IsNullOrEmpty(password) ? null : password);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// No file bytes are passed here, so only the exception's message or type name can mark
			// a password failure.
			throw Map(ex, password);
		}
	}

	/// <summary>Draws one page, scaled to the ask (36-600 DPI). Returns PNG.</summary>
	public static RenderedPage Render(byte[] data, int pageIndex0, int dpi = 150,
		string? password = null, bool withAnnotations = true)
	{
		if (dpi is < 36 or > 600)
		{
			throw new PdfEngineException(PdfFailure.BadArgument,
				"Resolution must be between 36 and 600 DPI.");
		}
		var options = new RenderOptions(Dpi: dpi, WithAnnotations: withAnnotations);
		return RenderCore(data, pageIndex0, options, password);
	}

	/// <summary>A small picture of one page, for a list of pages.</summary>
	public static RenderedPage Thumbnail(byte[] data, int pageIndex0, int widthPixels = 160,
		string? password = null)
	{
		if (widthPixels is < 16 or > 4000)
		{
			throw new PdfEngineException(PdfFailure.BadArgument,
				"Thumbnail width must be between 16 and 4000 pixels.");
		}
		// The width fixes the output size and the aspect ratio keeps the height in proportion to
		// the page.
		var options = new RenderOptions(Dpi: 300, Width: widthPixels, WithAnnotations: true, WithAspectRatio: true);
		return RenderCore(data, pageIndex0, options, password);
	}

	/// <summary>Every asked-for page, one PNG at a time, so a whole batch never sits in memory.</summary>
	public static IEnumerable<RenderedPage> ExportPages(byte[] data, IEnumerable<int> pages0,
		int dpi = 150, string? password = null)
	{
		// The body runs lazily: a bad DPI or page throws only when that page is pulled, after
		// earlier pages were already yielded.
		foreach (var page in pages0)
		{
			yield return Render(data, page, dpi, password);
		}
	}

	private static RenderedPage RenderCore(byte[] data, int pageIndex0, RenderOptions options,
		string? password)
	{
		if (!PdfIo.LooksLikePdf(data))
		{
			throw new PdfEngineException(PdfFailure.NotAPdf, "This file is not a PDF.");
		}
		try
		{
			using var reader = new MemoryStream(data);
			using var bitmap = Conv.ToImage(reader, pageIndex0, leaveOpen: true,
				string.IsNullOrEmpty(password) ? null : password, options);
			using var pixels = SKImage.FromBitmap(bitmap);
			using var png = pixels.Encode(SKEncodedImageFormat.Png, quality: 100);
			// PageNumber is 1-based, so index 0 is reported as page 1.
			return new RenderedPage(pageIndex0 + 1, bitmap.Width, bitmap.Height, png.ToArray());
		}
		catch (Exception ex) when (ex is not OutOfMemoryException and not PdfEngineException)
		{
			throw Map(ex, password, data);
		}
	}

	/// <summary>
	/// One meaning for whatever the engine trips over.
	/// </summary>
	private static PdfEngineException Map(Exception ex, string? password, byte[]? data = null)
	{
		string text = ex.Message ?? "";
		// The password test comes first, so a file with an encrypt entry reads as a password
		// problem for any failure except a bad page index.
		bool asksForPassword =
			(data is not null && PdfIo.HasEncryptEntry(data) && ex is not ArgumentOutOfRangeException)
			|| text.Contains("password", StringComparison.OrdinalIgnoreCase)
			|| ex.GetType().Name.Contains("Password", StringComparison.OrdinalIgnoreCase);
		// A blank password means one is still needed; a given one means it was wrong.
		return asksForPassword
			? new PdfEngineException(
				string.IsNullOrEmpty(password) ? PdfFailure.PasswordRequired : PdfFailure.WrongPassword,
				string.IsNullOrEmpty(password)
					? "This PDF is password-protected. Give its password."
					: "The password does not open this PDF.",
				ex)
			: ex is ArgumentOutOfRangeException
				? new PdfEngineException(PdfFailure.BadArgument, "That page does not exist.", ex)
				: new PdfEngineException(PdfFailure.Damaged,
					"This PDF could not be drawn. It may be damaged or use a feature the page viewer does not support.", ex);
	}
}

/// <summary>A PDF operation that failed, with the kind of failure.</summary>
public sealed class PdfEngineException : Exception
{
	public PdfEngineException(PdfFailure failure, string message, Exception? inner = null)
		: base(message, inner)
	{
		Failure = failure;
	}

	public PdfFailure Failure { get; }
}
