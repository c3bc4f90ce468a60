using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The stock status (Stok Durum, 1-3-2) read: quantities, costs and prices per material up to a
/// date, as the stock console calculates them.
/// </summary>
internal sealed class StockStatusStore(FormMenu menu, ErpDatabaseSettings settings)
{
    internal Task<StockConsoleResult> Read(StockConsoleFilter filter, CustomerAccess access, CancellationToken ct) =>
        new StockConsoleStore(menu, settings).Read(filter, access, ct);
}
