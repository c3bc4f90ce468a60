using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Prices production consumption from the company's stock movements, by the production cost
/// method of the policy (UretimMaliyetYontemi): 2 prices from purchases, 1 takes the last entry,
/// any other value FIFO. With lockRows the movements read stay locked until the transaction ends.
/// </summary>
internal sealed class ProductionStockReader(SqlConnection connection, string company, CustomerAccess access, IReadOnlyDictionary<string, object?>? policy, int timeout, bool lockRows)
{
    /// <summary>
    /// The unit price per base unit of one material at date. FIFO counts only movements of the
    /// department ("" for all); it falls back to the last purchase, then to the latest entry's unit
    /// cost, else 0 — unless fifoOnly is set, when FIFO is the price even at 0.
    /// </summary>
    internal async Task<decimal> ProductionPrice(SqlTransaction t, Dictionary<string, object?> material, string warehouse, DateTime date, string department, CancellationToken ct, bool fifoOnly = false)
    {
        var method = Convert.ToInt32(policy?.GetValueOrDefault("UretimMaliyetYontemi") ?? 0);
        if (method == 2) return await new ErpPricingService(connection, company, timeout, t).ProductTreePurchase(material, date, ct);
        using var q = new SqlCommand("", connection, t) { CommandTimeout = timeout };
        var scope = MaterialService.MovementScope(q, access);
        q.CommandText = "SELECT TOP(250001) h.* FROM dbo.BelgeDetaylari h WITH(" + (lockRows ? "UPDLOCK,HOLDLOCK" : "HOLDLOCK") + ") WHERE h.MalzemeId=@id AND h.SirketKodu=@c AND h.Tarih<=@end AND " + scope + " ORDER BY h.Tarih,h.ID";
        q.Parameters.AddWithValue("@id", ProductionRecipeStore.I(material, "MalzemeId"));
        q.Parameters.AddWithValue("@c", company);
        q.Parameters.AddWithValue("@end", date.Date.AddDays(1).AddSeconds(-1));
        var rows = await MaterialService.Read(q, ct);
        if (rows.Count > 250000) throw new CardRuleException("Üretim fiyatı hareket sınırını aşıyor.", 409);
        var movements = rows.Select(SqlMaterialStockReader.Cost).ToArray();
        var stock = MaterialMovementCalculations.Calculate(movements, date, warehouse);
        var fifo = MaterialMovementCalculations.Calculate(rows.Where(r => department == "" || ProductionRecipeStore.S(r, "BolumKodu") == department).Select(SqlMaterialStockReader.Cost), date, warehouse).Fifo;
        if (method != 1 && (fifo > 0 || fifoOnly)) return fifo;
        if (stock.LastEntryCost > 0) return stock.LastEntryCost;
        var last = movements.Where(r => r.Direction == 1).OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).FirstOrDefault();
        return last == null ? 0 : MaterialMovementCalculations.UnitCost(last);
    }
}
