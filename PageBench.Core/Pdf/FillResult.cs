namespace PageBench.Core.Pdf;

/// <summary>Rezultatul completării unui AcroForm.</summary>
public sealed record FillResult(byte[] Data, int Filled, IReadOnlyList<string> UnknownFields, IReadOnlyList<string> NotFilled);
