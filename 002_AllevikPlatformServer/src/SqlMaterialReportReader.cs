using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The material cards of a label or list print (DataSetMalzemeVeStok / MalzemeKart): every asked
/// card must be inside the user's codes and departments, or the whole print is denied.
/// </summary>
internal sealed class SqlMaterialReportReader(ErpDatabaseSettings settings, string company)
{
    /// <summary>
    /// The asked cards in id order; a card missing or out of scope denies them all.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Cards(SqlConnection connection, CustomerAccess access, int[] ids, CancellationToken ct)
    {
        using var q = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", company);
        q.Parameters.Add("@ids", System.Data.SqlDbType.Xml).Value = SqlXmlList.Serialize(ids).Xml;
        q.CommandText = "SELECT m.* FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.MalzemeId IN(SELECT x.v.value('.','int') FROM @ids.nodes('/l/v') x(v)) AND "
            + MaterialService.Scope(q, access, "m") + " ORDER BY m.MalzemeId";
        var rows = await SqlRowReader.Read(q, ct);
        if (rows.Count != ids.Distinct().Count()) throw new ErpAccessDeniedException();
        return rows;
    }

    /// <summary>
    /// The label rows: code, name, first-unit barcode and the label sales price of the company's
    /// price list at the given time, in the order asked.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, CustomerAccess access, int[] ids, Dictionary<string, object?> scope, DateTime now, CancellationToken ct)
    {
        var cards = await Cards(connection, access, ids, ct);
        var pricing = new ErpPricingService(connection, company, settings.CommandTimeoutSeconds);
        var result = new List<Dictionary<string, object?>>();
        foreach (var id in ids)
        {
            var m = cards.Single(r => Convert.ToInt32(r["MalzemeId"]) == id);
            var barcode = await SqlRowReader.Read(connection, null, "SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WHERE MalzemeId=@id AND BirimSira=1 ORDER BY ID",
                settings.CommandTimeoutSeconds, ct, ("@id", id));
            var price = await pricing.Quote(m, null, scope, "sales", now, 1m, 2, ct, ErpPricePurpose.MaterialLabel);
            result.Add(new()
            {
                ["MalzemeId"] = id, ["Kodu"] = m.GetValueOrDefault("Kodu"), ["Adi"] = m.GetValueOrDefault("Adi"), ["Brm1"] = m.GetValueOrDefault("Brm1"),
                ["Barkod"] = barcode.FirstOrDefault()?.GetValueOrDefault("Barkod") ?? "", ["SatisFiyati"] = price.Price, ["DovizTuru"] = price.Currency
            });
        }
        return result;
    }
}
