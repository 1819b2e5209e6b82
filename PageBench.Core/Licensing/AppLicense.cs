using PageBench.Core.Config;
using SOLMEVIO.Tools;
using System.Collections.Generic;

namespace PageBench.Core.Licensing;

/// <summary>
/// Wrapper PageBench's UI calls around the shared licence engine.
/// <see cref="EditionPolicy"/> decides which features need a licence or the trial.
/// </summary>
public static class AppLicense
{
    /// <summary>
    /// Also used as the engine's DisplayName.
    /// </summary>
    public const string ProductKey = "PageBench";
    public const string PurchaseUrl = "https://www.vendor.example/products_services";
    /// <summary>Starter trial length PageBench requests.</summary>
    public const int TrialDays = 7;
    public const string PrivacyUrl = "https://www.vendor.example/privacy";
    public const string SupportUrl = "https://support.example/d/vendor";

    /// <summary>
    /// Release public keys, verification key id to PEM. Add an entry here BEFORE a
    /// new key id is used to sign licences, or each new id strands every older build.
    /// </summary>
    public static Dictionary<string, string> PinnedKeys { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["968c07dd946e3e99"] =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhyPK4ZWsOnPC/c4RactdUA9QDNFBZN/wE08VSOw6\n" +
            "4TMkcYQQoHey/1Z4syQ7lFZjjUjYJdraGXMaJ/p5KKIeZA==\n" +
            "-----END PUBLIC KEY-----",
    };

    /// <summary>Shared product-licence engine.</summary>
    public static AppLicenseCore Core { get; }

    /// <summary>Raised after a licence or trial is stored or cleared. Subscribe for UI refresh.</summary>
    public static event System.Action? LicenseChanged;

    /// <summary>
    /// The static constructor runs on first use of any member. The PinnedKeys initializer runs
    /// before this body, so the engine receives the filled dictionary. Key ids compare
    /// case-insensitively.
    /// </summary>
    static AppLicense()
    {
        Core = new AppLicenseCore(new AppLicenseOptions
        {
            ProductKey = ProductKey,
            DisplayName = ProductKey,
            PurchaseUrl = PurchaseUrl,
            PrivacyUrl = PrivacyUrl,
            SupportUrl = SupportUrl,
            TrialDays = TrialDays,
            PinnedKeys = PinnedKeys,
            // Read LicenseFilePath at access time so a test override takes effect.
            LicenseFilePath = () => LicenseFilePath,
        });
        // Forwards engine changes to the static event, which holds its subscribers for the life of
        // the process.
        Core.LicenseChanged += (_, _) => LicenseChanged?.Invoke();
    }

    /// <summary>
    /// Null, empty or whitespace values are ignored and fall back to Paths.LicenseFile.
    /// </summary>
    public static string? LicenseFilePathOverride { get; set; }

    public static string LicenseFilePath
    {
        get
        {
            // Env override lives in Paths.LicenseFile; keep a single source for tests.
            if (!string.IsNullOrWhiteSpace(LicenseFilePathOverride))
                return LicenseFilePathOverride!;
            return Paths.LicenseFile;
        }
    }

    /// <summary>True when a valid licence or active trial is present.</summary>
    public static bool IsPaidEdition => Core.IsAllowedToRun;

    /// <summary>The current state, for a status line.</summary>
    public static LicenseStatus Status => Core.Status;

    /// <summary>Initializes the licence engine.</summary>
    public static void Initialize()
    {
        Core.Initialize();
    }

    /// <summary>Revalidates the licence when a check is due.</summary>
    public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();

    /// <summary>Activates a paste-in licence key (optionally with an email tie-in).</summary>
    public static Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string? email, Action<string>? progress = null)
        => Core.ActivateAsync(licenseKey, email, progress);

    /// <summary>Imports a licence or trial file.</summary>
    public static Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path)
        => Core.ImportLicenseFileAsync(path);

    /// <summary>Starts the instant <see cref="TrialDays"/>-day starter trial (needs an email).</summary>
    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null)
        => Core.StartTrialAsync(email, progress);

    /// <summary>Validates that a string is a plausible, non-empty email address.</summary>
    public static bool IsValidEmail(string? email) => AppLicenseCore.IsValidEmail(email);

    /// <summary>A one-line status string for the UI.</summary>
    public static string StatusText() => Core.StatusText();

    /// <summary>A warning string when the licence is close to expiring, else null.</summary>
    public static string? ExpiryWarning() => Core.ExpiryWarning();

    /// <summary>The verified issue date, or null when unlicensed.</summary>
    public static DateTimeOffset? LicenseIssued()
    {
        // Gated on IsLicensed, not on IsAllowedToRun as IsPaidEdition is, so being allowed to run
        // does not by itself produce an issue date.
        if (!Core.IsLicensed)
            return null;
        var d = Core.Details();
        // Null when the engine returns no details.
        return d?.Issued;
    }
}
