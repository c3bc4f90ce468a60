using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Builds the WHERE fragment that keeps a report or lookup query to the rows a user may see. The
/// fragment names only fixed catalog columns and the parameters @company, @codes, @departments and
/// (for customer types) @types, which the caller passes: as JSON arrays, or as xml lists when a rows
/// naming such as SqlXmlList.Rows is given. Only columns the table really has are tested.
/// </summary>
internal sealed class SqlFinancialReportScope(SqlConnection connection, SqlTransaction? transaction, CustomerAccess access, int timeout, Func<string, string>? rows = null)
{
    private readonly Dictionary<string, HashSet<string>> columns = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The column names of dbo.{table}, read once per table.
    /// </summary>
    internal async Task<HashSet<string>> Columns(string table, CancellationToken ct)
    {
        if (columns.TryGetValue(table, out var known)) return known;
        var read = await SqlRowReader.Read(connection, transaction, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=N'dbo' AND TABLE_NAME=@table",
            timeout, ct, ("@table", table));
        return columns[table] = read.Select(r => Convert.ToString(r["COLUMN_NAME"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The company always applies. For a restricted user an authority code or department must be
    /// empty or in the user's lists, a customer's type must not be hidden, and with customer set a
    /// row's linked customer (CariId) must pass the same checks.
    /// </summary>
    internal async Task<string> Where(string table, string alias, CancellationToken ct, bool customer = true)
    {
        var own = await Columns(table, ct);
        var parts = new List<string>();
        if (own.Contains("SirketKodu")) parts.Add($"{alias}.SirketKodu=@company");
        if (!access.Unrestricted)
        {
            parts.AddRange(Card(alias, own.Contains("YetkiKodu"), own.Contains("BolumKodu"), table == "Cariler" && own.Contains("Turu")));
            if (customer && table != "Cariler" && own.Contains("CariId"))
                parts.Add($"(ISNULL({alias}.CariId,0)=0 OR EXISTS(SELECT 1 FROM dbo.Cariler scopeCustomer WHERE scopeCustomer.CariId={alias}.CariId AND {string.Join(" AND ", Card("scopeCustomer", true, true, true).DefaultIfEmpty("1=1"))}))");
        }
        return parts.Count == 0 ? "1=1" : string.Join(" AND ", parts);
    }

    private IEnumerable<string> Card(string alias, bool code, bool department, bool type)
    {
        if (code) yield return $"(ISNULL({alias}.YetkiKodu,N'')=N'' OR {alias}.YetkiKodu IN({List("@codes")}))";
        if (department) yield return $"(ISNULL({alias}.BolumKodu,N'')=N'' OR {alias}.BolumKodu IN({List("@departments")}))";
        if (type && access.HiddenTypes.Count > 0) yield return $"({alias}.Turu IS NULL OR CONVERT(nvarchar(20),{alias}.Turu) NOT IN({List("@types")}))";
    }

    private string List(string name) => rows is null ? $"SELECT [value] FROM OPENJSON({name})" : $"SELECT value FROM {rows(name)}";
}
