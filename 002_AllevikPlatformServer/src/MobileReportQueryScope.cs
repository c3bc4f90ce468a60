using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Keeps a mobile report query inside the user's scope: every reference to the customer and
/// material cards (dbo.Cariler, dbo.Malzemeler) is read through a derived table holding only the
/// company's cards the user may see. A user without restrictions runs the query as written. When
/// the company has its own report database, its access is the one applied.
/// </summary>
internal sealed class MobileReportQueryScope(SqlConnection connection, SqlTransaction transaction, string company, CustomerAccess access, int timeout,
    Func<string, CancellationToken, Task<MobileReportDatabase>>? reportDatabase)
{
    static readonly Regex Customers = Table("Cariler"), Materials = Table("Malzemeler");

    static Regex Table(string name) => new(@"(?<![\w.\]@#])(?:\[?dbo\]?\s*\.\s*)?\[?" + name + @"\]?(?![\w\[])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal async Task<string> Rewrite(string sql, CancellationToken ct)
    {
        var scope = reportDatabase is null ? access : (await reportDatabase(company, ct)).Access;
        if (scope.Unrestricted) return sql;
        string customers = "(SELECT * FROM dbo.Cariler WHERE SirketKodu=@__mobileCompany AND " + Codes("YetkiKodu", scope.Codes) + " AND " + Codes("BolumKodu", scope.Departments)
            + (scope.HiddenTypes.Count == 0 ? "" : " AND ISNULL(Turu,0) NOT IN(" + string.Join(',', scope.HiddenTypes) + ")") + ")";
        string materials = "(SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@__mobileCompany AND " + Codes("YetkiKodu", scope.Codes) + " AND " + Codes("BolumKodu", scope.Departments) + ")";
        return Materials.Replace(Customers.Replace(sql, customers), materials);
    }

    /// <summary>
    /// An empty code is open to everyone, as in SqlAccessScope; the codes are inlined with doubled
    /// quotes because the report's own parameters travel with the command.
    /// </summary>
    static string Codes(string field, IEnumerable<string> values) =>
        "(ISNULL(" + field + ",N'')=N''" + (values.Any() ? " OR " + field + " IN(" + string.Join(',', values.Select(v => "N'" + v.Replace("'", "''") + "'")) + ")" : "") + ")";
}
