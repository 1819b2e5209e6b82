/*
 * Holds the settings for a compress call and its outcome. The result turns the two byte counts
 * into a saved percentage and a one-line summary, with a separate message when nothing was saved.
 */
namespace PageBench.Core.Pdf;

public sealed record CompressOptions(
	int MaxImageDpi = 150,
	int JpegQuality = 72,
	bool ShrinkImages = true
);

public sealed record CompressResult(
	byte[] Data,
	long BeforeBytes,
	long AfterBytes,
	bool Improved,
	int ImagesShrunk,
	int DuplicateImagesMerged,
	int StreamsCompressed
)
{
	/// <summary>
	/// A zero before-size gives 0 instead of dividing by zero; e.g. 2000 bytes shrunk to 1500 gives
	/// 25.
	/// </summary>
	public double SavedPercent => BeforeBytes == 0 ? 0 : 100.0 * (BeforeBytes - AfterBytes) / BeforeBytes;

	/// <summary>The plain-language answer the tool shows.</summary>
	public string Summary => Improved
		? $"{Format(BeforeBytes)} -> {Format(AfterBytes)} (saved {SavedPercent:0.#}%). " +
		  $"Images shrunk: {ImagesShrunk}, duplicate images merged: {DuplicateImagesMerged}, " +
		  $"streams compressed: {StreamsCompressed}."
		: $"No saving: this file is already compact ({Format(BeforeBytes)}). It was left unchanged.";

	private static string Format(long b) =>
		b < 1_048_576 ? $"{Math.Max(1, b / 1024.0):0} KB" : $"{b / 1_048_576.0:0.0} MB";
}
