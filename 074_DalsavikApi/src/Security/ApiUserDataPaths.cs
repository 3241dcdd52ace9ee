/*
 * Derives per-user locations under the local application data folder for the database, logs, agent
 * logs, device data, config and a second SQLite store. Outside Development it points configuration
 * at those locations, then creates the directories. It does this by writing double-underscore
 * environment variables, which the configuration environment-variable source reads as
 * colon-separated keys, so Sqlite__Path becomes Sqlite:Path. It must run before configuration is
 * built for those values to be seen.
 */
namespace Dalsavik.Api.Security;

/// <summary>
/// Per-user machine paths for shipped desktop/service installs (never the server application directory).
/// </summary>
public static class ApiUserDataPaths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik");

    public static string DatabasePath => Path.Combine(Root, "dalsavik.db");

    public static string AgentLogsDirectory => Path.Combine(Root, "logs", "agents");

    public static string SerilogDirectory => Path.Combine(Root, "logs");

    public static string SerilogFilePath => Path.Combine(SerilogDirectory, "dalsavik-.log");

    public static string ZigbeeDataDirectory => Path.Combine(Root, "zigbee2mqtt");

    public static string ConfigDirectory => Path.Combine(Root, "config");

    public static string MemoryVaultDataDirectory => Path.Combine(Root, "memoryvault");

    public static string MemoryVaultDatabasePath => Path.Combine(MemoryVaultDataDirectory, "memoryvault.db");

    /// <summary>
    /// Installed (non-Development) processes must not inherit repo-relative overrides.
    /// Explicit environment variables still win when already set.
    /// </summary>
    public static void ApplyProductionEnvironmentDefaults(bool isDevelopment)
    {
        if (isDevelopment)
            return;

        // Variables that are already set keep their values, so an explicit setting still overrides
        // these defaults.
        SetIfEmpty("Sqlite__Path", DatabasePath);
        SetIfEmpty("MemoryVault__DataDirectory", MemoryVaultDataDirectory);
        SetIfEmpty("MemoryVault__Provider", "sqlite");
        SetIfEmpty("Runtime__AgentLogsDirectory", AgentLogsDirectory);
        SetIfEmpty("Zigbee2Mqtt__DataPath", ZigbeeDataDirectory);
        // Index 1 addresses the second entry of the Serilog WriteTo array, setting its path and
        // shared arguments; shared lets several processes write the same log file.
        SetIfEmpty("Serilog__WriteTo__1__Args__path", SerilogFilePath);
        SetIfEmpty("Serilog__WriteTo__1__Args__shared", "true");

        try
        {
            // Creating a directory that already exists does nothing, so repeating this on every
            // start is harmless.
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(ConfigDirectory);
            Directory.CreateDirectory(SerilogDirectory);
            Directory.CreateDirectory(AgentLogsDirectory);
            Directory.CreateDirectory(ZigbeeDataDirectory);
            Directory.CreateDirectory(MemoryVaultDataDirectory);
        }
        catch
        {
            // Non-fatal; API will surface path errors if they persist.
        }
    }

    private static void SetIfEmpty(string name, string value)
    {
        // A variable set to whitespace counts as unset and is overwritten; any other existing
        // value is kept.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)))
            Environment.SetEnvironmentVariable(name, value);
    }
}
