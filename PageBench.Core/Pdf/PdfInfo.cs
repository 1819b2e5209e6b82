/*
 * Bundles a PDF's size, version, per-page details, document metadata, encryption flag and form and
 * annotation counts into one immutable value.
 */
using System;
using System.Collections.Generic;

namespace PageBench.Core.Pdf;

/// <summary>
/// Record equality compares all twelve values, but compares Pages by list reference, not by
/// contents.
/// </summary>
public sealed record PdfInfo(long SizeBytes, string Version, int PageCount, IReadOnlyList<PdfPageInfo> Pages, string? Title, string? Author, string? Subject, string? Producer, DateTime? Created, bool IsEncrypted, int FormFields, int Annotations);
