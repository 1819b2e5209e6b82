namespace PageBench.Core.Pdf;

/// <summary>Tipul unui AcroForm field.</summary>
public enum FieldKind { Text, Checkbox, Radio, Choice, ListBox, Signature, Button, Other }

/// <summary>Câmp detectat dintr-un PDF cu formular interactiv.</summary>
public sealed record FormFieldInfo(string Name, FieldKind Kind, string Value, bool ReadOnly);
