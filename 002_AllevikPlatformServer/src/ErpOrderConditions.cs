using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The order conditions (dbo.SiparisKosullari) of a material on a date: the most specific active
/// row wins (for the customer before every customer, for the material before its category), and
/// gives up to six discount rates and a payment code.
/// </summary>
internal sealed class ErpOrderConditions(SqlConnection connection, string? company, int timeout, SqlTransaction? transaction)
{
    internal async Task<ErpOrderConditionResult> ReadResult(string kind, DateTime date, Dictionary<string, object?> material,
        Dictionary<string, object?>? customer, CancellationToken ct, bool strict)
    {
        var rows = await SqlRowReader.Read(connection, transaction,
            "SELECT TOP(2) * FROM dbo.SiparisKosullari WHERE SirketKodu=@company AND Turu=@type AND Aktif=1 AND BaslangicTarihi<=@date AND BitisTarihi>=@date " +
            "AND (ISNULL(CariId,0)=0 OR CariId=@customer) AND (ISNULL(MalzemeId,0)=0 OR MalzemeId=@material) " +
            "AND (ISNULL(Kategorikodu,N'')=N'' OR Kategorikodu=@category) " +
            "ORDER BY CASE WHEN ISNULL(CariId,0)=0 THEN 1 ELSE 0 END,CASE WHEN ISNULL(MalzemeId,0)=0 THEN 1 ELSE 0 END,BaslangicTarihi DESC,Id DESC",
            timeout, ct, ("@company", company), ("@type", kind == "sales" ? 2 : 1), ("@date", date.Date),
            ("@customer", customer?.GetValueOrDefault("CariId") ?? 0), ("@material", material.GetValueOrDefault("MalzemeId")),
            ("@category", Convert.ToString(material.GetValueOrDefault("Kategorikodu")) ?? ""));
        // With strict, two equally specific rows are a conflict rather than a choice.
        if (strict && rows.Count > 1 && Rank(rows[0]) == Rank(rows[1]))
            throw new Allevik.Platform.Application.CardRuleException("Malzeme için birden fazla sipariş koşulu geçerli.");
        var row = rows.FirstOrDefault();
        var discounts = Enumerable.Range(1, 6).Select(i => row?.GetValueOrDefault("Isk" + i) is { } value and not DBNull
            ? Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture) : 0m).ToArray();
        return new(discounts, Convert.ToString(row?.GetValueOrDefault("OdemeKodu")) ?? "");
    }

    static (bool, bool) Rank(Dictionary<string, object?> row) =>
        (Convert.ToInt32(row.GetValueOrDefault("CariId") ?? 0) == 0, Convert.ToInt32(row.GetValueOrDefault("MalzemeId") ?? 0) == 0);
}
