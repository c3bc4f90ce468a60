using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads of customer movements (dbo.CariHareketleri, alias h) shared by the customer screens
/// and reports.
/// </summary>
internal static partial class CustomerFinancialReader
{
    /// <summary>
    /// The movement department condition, starting with " AND ": movements without a department
    /// and those of the given departments (@dept0, @dept1, ... on the command). Null departments
    /// mean no condition; an empty list leaves only the movements without a department.
    /// </summary>
    internal static string DepartmentScope(SqlCommand command, IReadOnlyList<string>? departments)
    {
        if (departments is null) return "";
        var names = departments.Select((department, index) =>
        {
            var name = "@dept" + index;
            command.Parameters.Add(name, SqlDbType.NVarChar, 50).Value = department;
            return name;
        }).ToArray();
        return " AND (ISNULL(h.BolumKodu,N'')=N''" + (names.Length == 0 ? "" : " OR h.BolumKodu IN(" + string.Join(',', names) + ")") + ")";
    }

    /// <summary>
    /// The years in which the card has movements the departments allow, newest first.
    /// </summary>
    internal static async Task<int[]> AccountYears(SqlConnection connection, string? company, int customer, IReadOnlyList<string>? departments,
        int timeout, CancellationToken ct)
    {
        using var command = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        command.Parameters.Add("@company", SqlDbType.NVarChar, 50).Value = (object?)company ?? DBNull.Value;
        command.Parameters.Add("@customer", SqlDbType.Int).Value = customer;
        command.CommandText = "SELECT DISTINCT YEAR(h.Tarih) FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@customer AND h.Tarih IS NOT NULL"
            + DepartmentScope(command, departments) + " ORDER BY 1 DESC";
        var years = new List<int>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) years.Add(reader.GetInt32(0));
        return years.ToArray();
    }
}
