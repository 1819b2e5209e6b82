namespace PageBench.Core.Updates;

/// <summary>
/// One notice above the window's tabs. <paramref name="Version"/> is the version a NewVersion
/// notice offers, so that it can be skipped.
/// </summary>
public sealed record UpdateNotice(UpdateNoticeKind Kind, string Text, string? Version = null,
    string? ReleaseNotesUrl = null, bool OfferAddToRatchet = false);
