// Stand-in for SOLMEVIO's licence engine and its licensing server, which can't be had here.
// It keeps no licence: it checks locally what a client can (a valid email, a key that isn't
// blank, a file that exists), then refuses the trial, the activation and the import, and reports
// the free edition. Nothing makes it paid.
using System.Text.RegularExpressions;

namespace SOLMEVIO.Tools;

/// <summary>The only state this stand-in reaches.</summary>
public enum LicenseStatus { Unlicensed }

/// <summary>What a verified licence says; this stand-in never has one.</summary>
public sealed record LicenseDetails(DateTimeOffset? Issued);

public sealed class AppLicenseOptions
{
    public string ProductKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public int TrialDays { get; set; }
    public IReadOnlyDictionary<string, string> PinnedKeys { get; set; } = new Dictionary<string, string>();
    public Func<string> LicenseFilePath { get; set; } = () => "";
}

public sealed class AppLicenseCore
{
    private const string Refused = "The licensing server can't be reached from this build, so nothing was changed: {0} stays the free edition.";
    private readonly AppLicenseOptions _options;

    public AppLicenseCore(AppLicenseOptions options) => _options = options;

#pragma warning disable CS0067 // nothing this stand-in does changes the licence
    public event EventHandler? LicenseChanged;
#pragma warning restore CS0067

    public bool IsLicensed => false;
    public bool IsAllowedToRun => false;
    public LicenseStatus Status => LicenseStatus.Unlicensed;

    public void Initialize() { }

    public Task RevalidateIfDueAsync() => Task.CompletedTask;

    public Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null)
        => Task.FromResult(IsValidEmail(email)
            ? (false, string.Format(Refused, _options.DisplayName))
            : (false, $"'{email}' is not a valid email address."));

    public Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string? email, Action<string>? progress = null)
        => Task.FromResult(string.IsNullOrWhiteSpace(licenseKey) ? (false, "Type the license key.")
            : !string.IsNullOrEmpty(email) && !IsValidEmail(email) ? (false, $"'{email}' is not a valid email address.")
            : (false, string.Format(Refused, _options.DisplayName)));

    public Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path)
        => Task.FromResult(File.Exists(path)
            ? (false, string.Format(Refused, _options.DisplayName))
            : (false, $"The license file '{path}' was not found."));

    public static bool IsValidEmail(string? email)
        => email is not null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

    public string StatusText() => $"{_options.DisplayName}: free edition, no license or trial.";

    public string? ExpiryWarning() => null;

    public LicenseDetails? Details() => null;
}
