namespace Allevik.Platform.Server;

/// <summary>
/// The "Database" section. Without a system connection string the server runs unconfigured:
/// it starts, and the database routes answer with their own errors.
/// </summary>
internal sealed class ErpDatabaseSettings
{
    public string? SystemConnectionString { get; set; }
    /// <summary>
    /// The business database of companies without their own; empty means the system database.
    /// </summary>
    public string? SharedBusinessDatabase { get; set; }
    public int CommandTimeoutSeconds { get; set; } = 30;
    public bool Configured => !string.IsNullOrWhiteSpace(SystemConnectionString);
}
