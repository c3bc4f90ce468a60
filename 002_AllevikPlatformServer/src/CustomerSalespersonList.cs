using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The salespeople authorized for a customer card (dbo.CariPlasiyerYetkisi), limited to the
/// company's salespeople (dbo.Plasiyer).
/// </summary>
internal static class CustomerSalespersonList
{
    internal static async Task<IReadOnlyList<int>> Read(SqlConnection connection, SqlTransaction? transaction, string? company, int customer, int timeout, CancellationToken ct)
    {
        if (customer <= 0) return Array.Empty<int>();
        var rows = await SqlRowReader.Read(connection, transaction, "SELECT a.PlasiyerId FROM dbo.CariPlasiyerYetkisi a JOIN dbo.Plasiyer p ON p.PlasiyerId=a.PlasiyerId AND p.SirketKodu=@company WHERE a.CariId=@customer AND a.PlasiyerId>0 ORDER BY a.PlasiyerId",
            timeout, ct, ("@company", company), ("@customer", customer));
        return rows.Select(r => Convert.ToInt32(r["PlasiyerId"], CultureInfo.InvariantCulture)).Distinct().ToArray();
    }
    /// <summary>
    /// The list's fingerprint, independent of order.
    /// </summary>
    internal static string Version(IReadOnlyList<int> people) => CustomerCardRules.Fingerprint(new Dictionary<string, string> { ["people"] = string.Join(',', people.Distinct().Order()) });
    /// <summary>
    /// Replaces the card's list; the card's own salesperson (when set) is always among them. Every
    /// id must be a salesperson of the company.
    /// </summary>
    internal static async Task Save(SqlConnection connection, SqlTransaction transaction, string? company, int customer, int primary, IReadOnlyList<int> people, int timeout, CancellationToken ct)
    {
        var ids = people.Append(primary).Where(id => id > 0).Distinct().ToArray();
        using var command = new SqlCommand("DELETE FROM dbo.CariPlasiyerYetkisi WHERE CariId=@customer", connection, transaction) { CommandTimeout = timeout };
        command.Parameters.AddWithValue("@customer", customer); command.Parameters.AddWithValue("@company", (object?)company ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(ct);
        var person = command.Parameters.Add("@person", System.Data.SqlDbType.Int);
        command.CommandText = "INSERT INTO dbo.CariPlasiyerYetkisi (CariId,PlasiyerId) SELECT @customer,PlasiyerId FROM dbo.Plasiyer WHERE PlasiyerId=@person AND SirketKodu=@company";
        foreach (var id in ids)
        {
            person.Value = id;
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Yetkili satış temsilcisi seçimi geçersiz.");
        }
    }
}
