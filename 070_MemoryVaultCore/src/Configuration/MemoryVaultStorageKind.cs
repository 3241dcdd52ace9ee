namespace MemoryVault.Core.Configuration;

public enum MemoryVaultStorageKind
{
    /// <summary>Single-file SQLite (default).</summary>
    Sqlite = 0,

    /// <summary>MySQL / MariaDB.</summary>
    MySql = 1,
}
