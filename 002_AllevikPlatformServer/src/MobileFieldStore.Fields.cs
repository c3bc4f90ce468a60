using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class MobileFieldStore
{
    private readonly SqlConnection auit;
    private readonly string auiu;
    private readonly string auiv;
    private readonly int auiw;
    private readonly CustomerAccess auix;
    private readonly Func<string, CancellationToken, Task<MobileReportDatabase>>? auiy;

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
}
