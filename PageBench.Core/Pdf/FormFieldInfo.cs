namespace PageBench.Core.Pdf;

/// <summary>Câmp detectat dintr-un PDF cu formular interactiv.</summary>
public sealed record FormFieldInfo(string Name, FieldKind Kind, string Value, bool ReadOnly);
