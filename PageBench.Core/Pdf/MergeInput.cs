namespace PageBench.Core.Pdf;

/// <summary>Un PDF in pregatirea merge-ului. <paramref name="Password"/> e pentru sursa,
/// daca e protejata.</summary>
public sealed record MergeInput(byte[] Data, string? Pages = null, string? Password = null);
