/*
 * Computes per-unit stock costs for a material from document detail rows. Last reads the cost of
 * the newest incoming row directly in SQL, while Fifo loads the movement history and passes it to
 * MaterialMovementCalculations. Both use the caller's connection and transaction and read
 * WITH(HOLDLOCK), so the rows they read stay locked until that transaction ends.
 */
using Microsoft.Data.SqlClient;
using System.Globalization;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class ErpStockCost
{
    /// <summary>
    /// Gives the unit cost of one row, which is zero when AnaMiktari is null or 0. Otherwise it is
    /// the adjusted net divided by AnaMiktari: Net 100, added costs 20,
    /// YansiyanFiyatFarkiHizmetBedeliGelirleri 10 and AnaMiktari 5 give (100+20-10)/5 = 22.
    /// </summary>
    internal const string Expression = "CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE (ISNULL(Net,0)+ISNULL(YansiyanAntrepoMasraflariNet,0)+ISNULL(YansiyanGiderlerNet,0)+ISNULL(YansiyanDisTicaretMasraflari,0)-ISNULL(YansiyanFiyatFarkiHizmetBedeliGelirleri,0))/AnaMiktari END";
    /// <summary>
    /// Takes the newest row with GirisCikisKodu=1, breaking ties on Tarih by the higher ID.
    /// Purchase narrows Turu to 1 or 11, and inclusive switches the date bound from &lt; to &lt;=.
    /// No row or a null cost yields 0.
    /// </summary>
    internal static async Task<decimal> Last(SqlConnection connection, SqlTransaction transaction, string company, int material, bool purchase, DateTime? before, int timeout, CancellationToken ct, bool inclusive = false) =>
        (await SqlRowReader.Read(connection, transaction, $"SELECT TOP(1) {Expression} Cost FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND GirisCikisKodu=1 {(purchase ? "AND Turu IN(1,11) " : "")}{(before.HasValue ? (inclusive ? "AND Tarih<=@end " : "AND Tarih<@end ") : "")}ORDER BY Tarih DESC,ID DESC", timeout, ct, ("@company", company), ("@material", material), ("@end", before))) is { Count: > 0 } rows && rows[0].GetValueOrDefault("Cost") is not null and not DBNull
            ? Convert.ToDecimal(rows[0]["Cost"], CultureInfo.InvariantCulture)
            : 0M;

    internal static async Task<decimal> Fifo(SqlConnection connection, SqlTransaction transaction, string company, int material, DateTime date, string warehouse, int timeout, CancellationToken ct)
    {
        // The bound Tarih before the next midnight keeps the whole given day, and an empty
        // warehouse matches every AmbarKodu.
        var rows = await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id AND Tarih<@end AND (@warehouse=N'' OR AmbarKodu=@warehouse) ORDER BY Tarih,ID", timeout, ct, ("@company", company), ("@id", material), ("@end", date.Date.AddDays(1)), ("@warehouse", warehouse));
        var rules = rows.Select(r => new MaterialCostMovement(Convert.ToInt32(r["ID"]), Convert.ToDateTime(r["Tarih"]), Convert.ToInt32(r["GirisCikisKodu"] ?? 0), Convert.ToInt32(r["Turu"] ?? 0), Amount(r, "AnaMiktari"), Amount(r, "Net"), Amount(r, "YansiyanAntrepoMasraflariNet"), OptionalAmount(r, "YansiyanAntrepoMasraflariFiyat"), Amount(r, "YansiyanGiderlerNet"), OptionalAmount(r, "YansiyanGiderlerNetFiyat"), Amount(r, "YansiyanDisTicaretMasraflari"), OptionalAmount(r, "YansiyanDisTicaretMasraflariFiyat"), Amount(r, "YansiyanFiyatFarkiHizmetBedeliGelirleri"), OptionalAmount(r, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"), Convert.ToString(r["AmbarKodu"]) ?? ""));
        return MaterialMovementCalculations.Calculate(rules, date.Date.AddDays(1).AddSeconds(-1)).Fifo;
    }

    /// <summary>
    /// A missing or null column counts as 0, whereas OptionalAmount keeps it null.
    /// </summary>
    internal static decimal Amount(Dictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
    internal static decimal? OptionalAmount(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is { } v ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : null;
}
