/*
 * Settings for password-protecting a PDF.
 */
namespace PageBench.Core.Pdf;

/// <summary>
/// Every permission defaults to allowed; OwnerPassword may be null, and Aes128 is off unless set.
/// </summary>
public sealed record ProtectOptions(string UserPassword, string? OwnerPassword = null, bool AllowPrint = true,
    bool AllowCopy = true, bool AllowModify = true, bool AllowAnnotate = true, bool AllowFillForms = true,
    bool AllowAssemble = true, bool Aes128 = false);
