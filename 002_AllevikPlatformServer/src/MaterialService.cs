using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Card and movement scopes of a user's access as SQL conditions on a command; the values are added
/// to the command as parameters named after its parameter count, so a command may take several.
/// </summary>
internal static class MaterialService
{
    static string List(SqlCommand command, IEnumerable<string> values)
    {
        var names = values.Select(value =>
        {
            var name = "@scope" + command.Parameters.Count;
            command.Parameters.AddWithValue(name, value);
            return name;
        }).ToArray();
        return string.Join(',', names);
    }

    /// <summary>
    /// A card (alias.YetkiKodu, alias.BolumKodu) is visible when its code and department are empty
    /// or among the user's.
    /// </summary>
    internal static string Scope(SqlCommand command, CustomerAccess access, string alias)
    {
        if (access.Unrestricted) return "1=1";
        var codes = List(command, access.Codes);
        var departments = List(command, access.Departments);
        return $"(ISNULL({alias}.YetkiKodu,N'')=N''{(codes.Length > 0 ? $" OR {alias}.YetkiKodu IN({codes})" : "")}) AND (ISNULL({alias}.BolumKodu,N'')=N''{(departments.Length > 0 ? $" OR {alias}.BolumKodu IN({departments})" : "")})";
    }

    /// <summary>
    /// A movement line (h) counts when it belongs to one of the user's departments.
    /// </summary>
    internal static string MovementScope(SqlCommand command, CustomerAccess access)
    {
        if (access.Unrestricted) return "1=1";
        var departments = List(command, access.Departments);
        return departments.Length == 0 ? "1=0" : $"h.BolumKodu IN({departments})";
    }

    internal static Task<List<Dictionary<string, object?>>> Read(SqlCommand command, CancellationToken ct) => SqlRowReader.Read(command, ct);
}
