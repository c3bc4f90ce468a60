using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The material screens' access scopes on a command, as SqlAccessScope builds them, and their row
/// reader.
/// </summary>
internal static class MaterialService
{
    /// <summary>
    /// A card (alias.YetkiKodu, alias.BolumKodu) is visible when its code and department are empty
    /// or among the user's.
    /// </summary>
    internal static string Scope(SqlCommand command, CustomerAccess access, string alias) => SqlAccessScope.Material(command, access, alias);

    /// <summary>
    /// A movement line (h) counts when its department is empty or among the user's.
    /// </summary>
    internal static string MovementScope(SqlCommand command, CustomerAccess access) => SqlAccessScope.Department(command, access, "h");

    internal static Task<List<Dictionary<string, object?>>> Read(SqlCommand command, CancellationToken ct) => SqlRowReader.Read(command, ct);
}
