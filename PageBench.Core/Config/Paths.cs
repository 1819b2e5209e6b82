namespace PageBench.Core.Config;

/// <summary>
/// Where PageBench keeps its files for the signed-in user: setup and session
/// settings, logs, and the product licence record.
/// </summary>
public static class Paths
{
    /// <summary>%LOCALAPPDATA%\SOLMEVIO\PageBench. Overridable with PAGEBENCH_DATA for tests.</summary>
    public static string Root =>
        Environment.GetEnvironmentVariable("PAGEBENCH_DATA") is { Length: > 0 } overrideRoot
            ? overrideRoot
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SOLMEVIO",
                "PageBench");

    /// <summary>Path to settings.json under <see cref="Root"/>.</summary>
    public static string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>Directory for rolling Serilog files under <see cref="Root"/>.</summary>
    public static string LogDir => Path.Combine(Root, "Logs");

    /// <summary>
    /// The per-machine folder holding the product licence record (license.dat).
    /// Lives outside <see cref="Root"/> so the record is shared by every account on the machine and
    /// can be reached with the test override. Rooted on the machine's ProgramData
    /// folder, or on the PAGEBENCH_DATA override for tests.
    /// </summary>
    public static string LicenseDir =>
        Environment.GetEnvironmentVariable("PAGEBENCH_DATA") is { Length: > 0 } overrideRoot
            ? Path.Combine(overrideRoot, "License")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PageBench",
                "License");

    /// <summary>
    /// Path to the product licence record (license.dat) under <see cref="LicenseDir"/>.
    /// </summary>
    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    /// <summary>Creates the data, log and licence folders.</summary>
    public static void EnsureAll()
    {
        // Every property reads PAGEBENCH_DATA again on each access, and an empty value counts as
        // unset. With the override set, the licence folder is override\License beside the data.
        foreach (var dir in new[] { Root, LogDir, LicenseDir })
        {
            // CreateDirectory builds missing parents and does nothing when the folder already
            // exists.
            Directory.CreateDirectory(dir);
        }
    }
}
