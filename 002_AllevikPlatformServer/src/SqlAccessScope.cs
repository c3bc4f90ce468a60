using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// SQL predicates that keep a query inside a user's CustomerAccess. A row with an empty authority
/// code or department is visible to everyone; the lists travel as xml parameters added to the
/// command. An unrestricted access gives 1=1.
/// </summary>
internal static class SqlAccessScope
{
    /// <summary>
    /// Customer cards: authority code, department, and customer types closed to the user.
    /// </summary>
    internal static string Customer(SqlCommand command, CustomerAccess access, string alias) =>
        access.Unrestricted ? "1=1" : "(" + In(command, alias + ".YetkiKodu", access.Codes) + " AND " + In(command, alias + ".BolumKodu", access.Departments)
            + (access.HiddenTypes.Count == 0 ? "" : $" AND ISNULL({alias}.Turu,0) NOT IN(SELECT x.v.value('.','smallint') FROM {List(command, access.HiddenTypes)}.nodes('/l/v') x(v))") + ")";

    /// <summary>
    /// Material cards: authority code and department.
    /// </summary>
    internal static string Material(SqlCommand command, CustomerAccess access, string alias) =>
        access.Unrestricted ? "1=1" : "(" + In(command, alias + ".YetkiKodu", access.Codes) + " AND " + In(command, alias + ".BolumKodu", access.Departments) + ")";

    internal static string Department(SqlCommand command, CustomerAccess access, string alias) =>
        access.Unrestricted ? "1=1" : In(command, alias + ".BolumKodu", access.Departments);

    static string In(SqlCommand command, string field, IEnumerable<string> values) =>
        $"(ISNULL({field},N'')=N'' OR {field} IN(SELECT x.v.value('.','nvarchar(4000)') FROM {List(command, values)}.nodes('/l/v') x(v)))";

    static string List<T>(SqlCommand command, IEnumerable<T> values)
    {
        // Numbered by the command's parameter count, so several scopes can share one command.
        string name = "@accessScope" + command.Parameters.Count;
        command.Parameters.Add(name, SqlDbType.Xml).Value = SqlXmlList.Serialize(values).Xml;
        return name;
    }
}
