using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The reads behind the order editor's line commands: the customer and material cards, payment
/// codes, the orders holding a material, and the material's stock, price lists and costs.
/// </summary>
internal sealed class OrderCommandReadStore(SqlConnection connection, string? company, CustomerAccess access, int timeout)
{
    Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(connection, null, sql, timeout, ct, args);

    /// <summary>A customer of another company reads as access denied.</summary>
    internal async Task<Dictionary<string, object?>> Customer(int id, CancellationToken ct) =>
        (await Rows("SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", company)))
        .SingleOrDefault() ?? throw new ErpAccessDeniedException();

    /// <summary>A material of another company, or one never used on orders (Turu 5), reads as access denied.</summary>
    internal async Task<Dictionary<string, object?>> Material(int id, CancellationToken ct) =>
        (await Rows("SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company AND ISNULL(Turu,0)<>5", ct,
            ("@id", id), ("@company", company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();

    /// <summary>The company's (or the shared) payment type of a code; null when there is none.</summary>
    internal async Task<Dictionary<string, object?>?> Payment(string code, CancellationToken ct) =>
        (await Rows("SELECT TOP(1) * FROM dbo.OdemeTipleri WHERE OdemeKodu=@code AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') " +
            "ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,ID", ct, ("@code", code), ("@company", company))).SingleOrDefault();

    /// <summary>The orders with a line of the material, at most 10,000.</summary>
    internal async Task<List<Dictionary<string, object?>>> Candidates(int material, CancellationToken ct)
    {
        var rows = await Rows("SELECT DISTINCT TOP(10001) h.SiparisId,h.Turu,h.Tarih FROM dbo.Siparisler h JOIN dbo.SiparisDetaylari d ON d.SiparisId=h.SiparisId " +
            "WHERE h.SirketKodu=@company AND d.MalzemeId=@material AND h.Turu IN(1,2) ORDER BY h.Tarih,h.SiparisId", ct,
            ("@company", company), ("@material", material));
        if (rows.Count > 10000) throw new CardRuleException("Sipariş hareketleri 10.000 belge sınırını aşıyor; kısmi liste verilmedi.");
        return rows;
    }

    /// <summary>
    /// "stock": the base quantity in each warehouse the user may see; "sales-prices" and
    /// "purchase-prices": the active price list rows (Fiyatlar Turu 2 / 1); "costs": the last
    /// purchase cost.
    /// </summary>
    internal async Task<object> Read(string action, int material, CancellationToken ct)
    {
        switch (action)
        {
            case "stock":
                var stock = await Rows("SELECT a.AmbarKodu code,a.Adi name,ISNULL(SUM(CASE d.GirisCikisKodu WHEN 1 THEN d.AnaMiktari WHEN 2 THEN -d.AnaMiktari ELSE 0 END),0) quantity " +
                    "FROM dbo.MalzemeAmbarlari a LEFT JOIN dbo.BelgeDetaylari d ON d.AmbarKodu=a.AmbarKodu AND d.SirketKodu=a.SirketKodu AND d.MalzemeId=@material " +
                    "WHERE a.SirketKodu=@company GROUP BY a.AmbarKodu,a.Adi ORDER BY a.AmbarKodu", ct, ("@company", company), ("@material", material));
                return new { items = stock };
            case "sales-prices":
            case "purchase-prices":
                var prices = await Rows("SELECT TOP(501) * FROM dbo.Fiyatlar WHERE SirketKodu=@company AND MalzemeId=@material AND Turu=@type AND Aktif=1 " +
                    "ORDER BY BaslangicTarihi DESC", ct, ("@company", company), ("@material", material), ("@type", action == "sales-prices" ? 2 : 1));
                return new { items = prices };
            case "costs":
                await using (var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct))
                {
                    var last = await ErpStockCost.Last(connection, transaction, company!, material, true, null, timeout, ct);
                    await transaction.CommitAsync(ct);
                    return new { lastPurchaseCost = last, restricted = !access.Unrestricted };
                }
            default:
                throw new ArgumentException("Sipariş komut bağlamı geçersiz.");
        }
    }
}
