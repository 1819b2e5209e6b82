namespace PageBench.Core.Licensing;

/// <summary>
/// PageBench's feature split: page organization (view, rotate,
/// reorder, delete, extract, merge, split) is free; everything that creates or
/// changes content, and image export, needs a paid license or the 7-day trial.
/// </summary>
public enum Feature
{
    /// <summary>
    /// PaidFeatures lists members in declaration order, so the order here is the order of the paid
    /// list.
    /// </summary>
    View,
    Rotate,
    Reorder,
    Delete,
    Extract,
    Merge,
    Split,
    Info,
    Compress,
    Watermark,
    PageNumbers,
    FillForm,
    Flatten,
    SignatureImage,
    Annotate,
    Protect,
    Unprotect,
    ExportImages,
    Batch
}

/// <summary>The free edition: page organization only. One source of truth.</summary>
public static class EditionPolicy
{
    /// <summary>
    /// This set alone decides what is free. A new Feature member is paid unless it is added here.
    /// </summary>
    private static readonly HashSet<Feature> FreeFeatures = new()
    {
        Feature.View, Feature.Rotate, Feature.Reorder, Feature.Delete,
        Feature.Extract, Feature.Merge, Feature.Split, Feature.Info,
    };

    /// <summary>The features that need a license or the trial.</summary>
    public static IReadOnlyList<Feature> PaidFeatures { get; } =
        Enum.GetValues<Feature>().Where(f => !FreeFeatures.Contains(f)).ToList();

    /// <summary>True when the free edition includes this feature.</summary>
    public static bool IsFree(Feature feature) => FreeFeatures.Contains(feature);

    /// <summary>True when <paramref name="paid"/> (licensed or trial active) or the feature is free.</summary>
    public static bool CanUse(Feature feature, bool paid) => paid || IsFree(feature);

    /// <summary>Short display name for the sidebar's greyed paid-tool list.</summary>
    public static string Name(Feature f) => f switch
    {
        Feature.PageNumbers => "Page numbers",
        Feature.FillForm => "Fill forms",
        Feature.SignatureImage => "Signature image",
        Feature.ExportImages => "Export as images",
        Feature.Batch => "Batch runs",
        _ => f.ToString()
    };

    /// <summary>The message shown when a free user reaches a paid feature.</summary>
    public static string NeedsLicense(Feature f) =>
        $"{Name(f)} needs a license or the free 7-day trial. Free edition: organize pages (reorder, rotate, delete, extract), merge and split. Start the trial on the License tab.";

    /// <summary>The plain statement about the paid bar, for the License tab.</summary>
    public const string FreeBarText =
        "Free edition: organize, merge, split and extract. The other tools need the free 7-day trial or a license.";

    /// <summary>The one-line description of what the free edition includes.</summary>
    public static string FreeNote =>
        "Free edition: view, reorder, rotate, delete, extract, merge and split. Start the free 7-day trial on the License tab for compress, watermark, page numbers, forms, signature image, annotations, password protection, page images and batch runs.";
}
