using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class MobileFieldStore
{
    private readonly SqlConnection connection;
    private readonly string company;
    private readonly string branch;
    private readonly int timeout;
    private readonly CustomerAccess customerAccess;
    private readonly Func<string, CancellationToken, Task<MobileReportDatabase>>? reportDatabase;

    /// <summary>
    /// The warehouses a detail line may come from, as inlined codes (quotes doubled); none is every
    /// warehouse.
    /// </summary>
    private static string DetailWarehouseScope(string[] warehouses, string alias) =>
        warehouses.Length == 0 ? "1=1" : alias + ".AmbarKodu IN(" + string.Join(',', warehouses.Select(w => "N'" + w.Replace("'", "''") + "'")) + ")";

    /// <summary>
    /// The balance of customer movements: debit less credit.
    /// </summary>
    private static decimal CollectionMain(IEnumerable<Dictionary<string, object?>> movements) =>
        movements.Sum(m => Convert.ToDecimal(m.GetValueOrDefault("Borc") ?? 0m) - Convert.ToDecimal(m.GetValueOrDefault("Alacak") ?? 0m));

    /// <summary>
    /// Receipt lines (BelgeDetaylari) and warehouse balances as the profitability rules read them;
    /// a balance row carries no receipt cost.
    /// </summary>
    private static List<ProfitabilityRow> ProfitabilityRows(List<Dictionary<string, object?>> rows) => rows.Select(r =>
    {
        decimal? D(string k) => r.GetValueOrDefault(k) is { } v and not DBNull ? Convert.ToDecimal(v) : null;
        string T(string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
        var date = r.GetValueOrDefault("Tarih") as DateTime? ?? DateTime.MinValue;
        long id = Convert.ToInt64(r.GetValueOrDefault("ID") ?? 0L);
        var cost = r.ContainsKey("AnaMiktari") ? new MaterialCostMovement(id, date, 1, Convert.ToInt32(r.GetValueOrDefault("Turu") ?? 0), D("AnaMiktari"), D("Net"),
            D("YansiyanAntrepoMasraflariNet"), D("YansiyanAntrepoMasraflariFiyat"), D("YansiyanGiderlerNet"), D("YansiyanGiderlerNetFiyat"), D("YansiyanDisTicaretMasraflari"),
            D("YansiyanDisTicaretMasraflariFiyat"), D("YansiyanFiyatFarkiHizmetBedeliGelirleri"), D("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"), T("AmbarKodu")) : null;
        return new ProfitabilityRow(id, Convert.ToInt32(r.GetValueOrDefault("MalzemeId") ?? 0), T("StokKodu"), T("VaryantKodu"), T("AmbarKodu"), T("BolumKodu"), date,
            D("AnaMiktari") ?? 0, D("Bakiye") ?? 0, cost);
    }).ToList();
}
