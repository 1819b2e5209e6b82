using System.Reflection;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace PageBench.Core.Logging;

/// <summary>
/// Wires the AutoTicket Serilog sink for PageBench's host applications. It sends only
/// error-or-higher log events to the AutoTicket service, and does nothing when no
/// ingest key resolves. A broken or absent key can never stop PageBench from
/// logging locally or starting.
/// </summary>
public static class AutoTicketLogging
{
    /// <summary>Name of the environment variable reserved for an ingest key override.</summary>
    public const string KeyEnvironmentVariable = "PAGEBENCH_AUTOTICKET_KEY";

    /// <summary>AssemblyMetadata key carrying an embedded ingest key for a release build.</summary>
    public const string KeyMetadataName = "AutoTicketIngestKey";

    /// <summary>Environment name both sides use for PageBench's client events.</summary>
    public const string EnvironmentName = "customer";

    /// <summary>
    /// Normalize requires this prefix plus at least one more character. "at_" gives null; "  at_x "
    /// gives "at_x".
    /// </summary>
    internal const string KeyPrefix = "at_";

    /// <summary>
    /// Adds the AutoTicket sink to <paramref name="configuration"/> when a key
    /// resolves, otherwise returns it unchanged. Never throws: a reporting problem
    /// is swallowed so it cannot take the host down.
    /// </summary>
    public static LoggerConfiguration AddAutoTicket(
        this LoggerConfiguration configuration,
        string appName,
        string appVersion)
    {
        // The outer try also covers the reflection in EmbeddedKey, so no path out of here throws.
        try
        {
            // TestKeyOverride returns null, so only the embedded key can resolve here.
            return AddAutoTicket(
                configuration, appName, appVersion,
                EmbeddedKey(), TestKeyOverride(), extraOptions: null, out _);
        }
        catch (Exception ex)
        {
            Report(ex);
            return configuration;
        }
    }

    /// <summary>
    /// Testable core. <paramref name="embeddedKey"/> stands in for the release
    /// metadata key, <paramref name="environmentKey"/> for an override key.
    /// The optional <paramref name="extraOptions"/> is for tests that redirect
    /// the endpoint. <paramref name="added"/> reports whether the sink was
    /// actually attached.
    /// </summary>
    public static LoggerConfiguration AddAutoTicket(
        LoggerConfiguration configuration,
        string? appName,
        string appVersion,
        string? embeddedKey,
        string? environmentKey,
        Action<AutoTicketSinkOptions>? extraOptions,
        out bool added)
    {
        // Cleared first so that every early return reports false.
        added = false;
        try
        {
            // A well-formed override wins. A malformed override falls back to the embedded key
            // instead of turning reporting off.
            var key = ResolveKey(embeddedKey, environmentKey);
            if (key is null)
            {
                return configuration;
            }

            // The Error minimum level means only Error and Fatal events reach this sink; local
            // sinks are unaffected.
            configuration.WriteTo.AutoTicket(key, options =>
            {
                options.AppName = appName;
                options.AppVersion = appVersion;
                options.Environment = EnvironmentName;
                // Event properties are not sent, only the rendered event.
                options.IncludeProperties = false;
                // A caller override wins (used by tests to redirect the endpoint).
                extraOptions?.Invoke(options);
            }, LogEventLevel.Error);
            added = true;
            return configuration;
        }
        catch (Exception ex)
        {
            // A failure while attaching the sink reports false, and the configuration is returned
            // as it was passed in.
            added = false;
            Report(ex);
            return configuration;
        }
    }

    /// <summary>
    /// An override ingest key for tests; none in this build.
    /// </summary>
    public static string? TestKeyOverride() => null;

    /// <summary>
    /// The ingest key an event should use: the override when it is
    /// well-formed, else the release-embedded key when well-formed, else null.
    /// </summary>
    public static string? ResolveKey(string? embeddedKey, string? environmentKey) =>
        Normalize(environmentKey) ?? Normalize(embeddedKey);

    /// <summary>
    /// Returns <paramref name="key"/> trimmed when it is a plausible ingest key
    /// (non-empty, with something after the "at_" prefix), else null. A value
    /// that does not even look like a key is treated as unset, not attempted.
    /// </summary>
    public static string? Normalize(string? key)
    {
        string? trimmed = key?.Trim();
        if (trimmed is null || trimmed.Length <= KeyPrefix.Length || !trimmed.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            return null;
        }
        return trimmed;
    }

    /// <summary>The entry assembly's version, "major.minor.patch", for the event's AppVersion.</summary>
    public static string CurrentVersion() =>
        (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)) ?? "0.0.0";

    /// <summary>
    /// The ingest key embedded at build time (a release variable), or null for a
    /// developer build that has none.
    /// </summary>
    public static string? EmbeddedKey()
    {
        // Reads this assembly's metadata, not the entry assembly's, so the key must be embedded in
        // the Core assembly.
        var metadata = typeof(AutoTicketLogging).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, KeyMetadataName, StringComparison.Ordinal));
        return metadata?.Value;
    }

    /// <summary>Writes a line to Serilog's SelfLog. Never throws.</summary>
    private static void Report(Exception ex)
    {
        try
        {
            // Only the exception type name is written. SelfLog stays silent unless the host has
            // enabled it.
            Serilog.Debugging.SelfLog.WriteLine(
                "PageBench: AutoTicket error reports are off ({0})", ex.GetType().Name);
        }
        catch
        {
            // Never let the reporting layer surface an error.
        }
    }
}
