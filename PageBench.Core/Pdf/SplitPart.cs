/*
 * One labeled piece produced by splitting a PDF.
 */
namespace PageBench.Core.Pdf;

/// <summary>
/// Holds its page list and PDF bytes.
/// </summary>
public sealed record SplitPart(string Label, IReadOnlyList<int> Pages0, byte[] Data);
