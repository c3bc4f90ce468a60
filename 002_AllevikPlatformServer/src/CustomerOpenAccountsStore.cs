using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class CustomerOpenAccountsStore
{
    /// <summary>
    /// The SQL condition over the card alias CAR that keeps the cards the access lets the user see:
    /// authority code empty or listed, department empty or listed, type not hidden. The lists go
    /// onto the command as xml parameters, so the condition can be spliced into any text of it.
    /// </summary>
    internal static string CardScope(SqlCommand q, CustomerAccess access)
    {
        if (access.Unrestricted) return "1=1";
        string List<T>(string name, IEnumerable<T> values, string type)
        {
            q.Parameters.Add(name, SqlDbType.Xml).Value = SqlXmlList.Serialize(values).Xml;
            return $"SELECT CONVERT({type},x.v.value('.','nvarchar(4000)')) FROM {name}.nodes('/l/v') x(v)";
        }
        var scope = $"(COALESCE(CAR.YetkiKodu,N'')=N'' OR CAR.YetkiKodu IN({List("@cardScopeCodes", access.Codes, "nvarchar(4000)")}))" +
            $" AND (COALESCE(CAR.BolumKodu,N'')=N'' OR CAR.BolumKodu IN({List("@cardScopeDepartments", access.Departments, "nvarchar(4000)")}))";
        if (access.HiddenTypes.Count > 0) scope += $" AND COALESCE(CAR.Turu,0) NOT IN({List("@cardScopeTypes", access.HiddenTypes, "smallint")})";
        return scope;
    }
}
