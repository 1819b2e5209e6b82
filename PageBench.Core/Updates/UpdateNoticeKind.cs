namespace PageBench.Core.Updates;

/// <summary>What kind of an available update a notice was created for.</summary>
public enum UpdateNoticeKind
{
    /// <summary>
    /// NewVersion is 0, the default value of an unset kind.
    /// </summary>
    NewVersion,
    Ratchet
}
