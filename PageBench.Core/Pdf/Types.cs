namespace PageBench.Core.Pdf;

/// <summary>Fillable field widget kinds PageBench detects, fills and flattens.</summary>
public enum FieldKind
{
    /// <summary>/FT /Tx — a single-line or multi-line text box.</summary>
    Text,

    /// <summary>A text box that takes a number.</summary>
    Numeric,

    /// <summary>A text box that takes a date.</summary>
    Date,

    /// <summary>/FT /Btn checkbox — a square box ticked with a checkmark.</summary>
    CheckBox,

    /// <summary>/FT /Btn radio button — a circle many widgets share by /Opt.</summary>
    RadioButton,

    /// <summary>/FT /Ch combo box — a dropdown.</summary>
    ComboBox,

    /// <summary>/FT /Ch list box — a scrolling list.</summary>
    ListBox,

    /// <summary>/FT /Btn push button (or a no-/AS radio/checkbox) — skipped as non-fillable.</summary>
    PushButton,

    /// <summary>/FT /Sig — a signature field, shown but not filled.</summary>
    Signature,

    /// <summary>Anything else, including an FT-less widget that inherits one and carries no /Kids.</summary>
    Other
}

/// <summary>Why a PDF operation could not complete.</summary>
public enum PdfFailure
{
    /// <summary>The bytes are not a PDF at all.</summary>
    NotAPdf,

    /// <summary>The PDF is encrypted and no password was given.</summary>
    PasswordRequired,

    /// <summary>A password was given but does not open the PDF.</summary>
    WrongPassword,

    /// <summary>The PDF is corrupt or uses a feature PageBench cannot read.</summary>
    Damaged,

    /// <summary>The caller asked for something nonsensical (empty page list, bad rotation).</summary>
    BadArgument,

    /// <summary>A page number past the end of the document.</summary>
    OutOfRange,

    /// <summary>The request had nothing to apply to (e.g. fill of a PDF with no fields).</summary>
    NothingToDo,

    /// <summary>What was asked for can no longer be done, such as a pick on a page that is gone.</summary>
    Unsupported
}
