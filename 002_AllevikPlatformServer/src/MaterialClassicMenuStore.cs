using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The classic material menu reports (material list 1-3-1, stock status 1-3-2, stock by category
/// 1-3-3): each report's program, title and data table.
/// </summary>
internal sealed record MaterialStockMenuMode(string Code, string Title, string Member);

internal static class MaterialStockMenus
{
    private static readonly MaterialStockMenuMode[] Modes =
    [
        new("1-3-1", "Malzeme Listesi", "MalzemeKart"),
        new("1-3-2", "Malzeme Stok Durum Raporu", "DataTableStokDurumuRapor"),
        new("1-3-3", "Kategorilere Göre Stok Raporu", "DataTableStokDurumuRaporKategori"),
    ];

    internal static MaterialStockMenuMode Mode(string code) => Modes.SingleOrDefault(m => m.Code == code) ?? throw new ArgumentException("Malzeme menü raporu tanımsız.");
}

/// <summary>
/// The fields each classic material report prints out of the menu rows.
/// </summary>
internal static class MaterialClassicFields
{
    internal static readonly string[] MalzemeKart = ["MalzemeId", "Kodu", "Adi", "Brm1", "KategoriKodu", "KategoriAdi", "SatisFiyati", "SonAlisFiyati"];
    internal static readonly string[] DataTableStokDurumuRapor = ["MalzemeId", "Kodu", "Adi", "Brm1", "Miktar", "BirimMaliyet", "Tutar", "SonAlisFiyati", "SatisFiyati"];
    internal static readonly string[] DataTableStokDurumuRaporKategori = [.. DataTableStokDurumuRapor, "KategoriKodu", "KategoriAdi"];
}

/// <summary>
/// Builds the classic material menu rows from the stock console's calculation (quantities and
/// costs up to today, all warehouses, grouped by category), narrowed to the asked departments.
/// The material list takes passive cards too; the stock reports only active ones. When amounts are
/// hidden from the user the money fields stay empty.
/// </summary>
internal sealed class MaterialClassicMenuStore(FormMenu menu, ErpDatabaseSettings settings)
{
    internal async Task<List<Dictionary<string, object?>>> Report(MaterialStockMenuMode mode, MaterialStockMenuFilter filter, CustomerAccess access, bool actual, bool hide, CancellationToken ct)
    {
        var result = await new StockConsoleStore(menu, settings).Read(new StockConsoleFilter(DateOnly.FromDateTime(DateTime.Today), [], Status: mode.Code == "1-3-1" ? "all" : "active"), access, ct);
        var items = result.Items.AsEnumerable();
        if (filter.Departments is not null)
        {
            // The caller has checked the asked departments against the user's.
            using var connection = menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            var inside = (await SqlRowReader.Read(connection, null, "SELECT MalzemeId FROM dbo.Malzemeler WHERE SirketKodu=@company AND ISNULL(BolumKodu,N'') IN(SELECT [value] FROM OPENJSON(@departments))",
                settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@departments", System.Text.Json.JsonSerializer.Serialize(filter.Departments)))).Select(r => Convert.ToInt32(r["MalzemeId"])).ToHashSet();
            items = items.Where(i => inside.Contains(i.Id));
        }
        return [.. items.Select(i => new Dictionary<string, object?>
        {
            ["id"] = i.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), ["MalzemeId"] = i.Id, ["Kodu"] = i.Code, ["Adi"] = i.Name, ["Brm1"] = i.Unit,
            ["KategoriKodu"] = i.GroupCode, ["KategoriAdi"] = i.GroupName, ["Miktar"] = i.Quantity,
            ["BirimMaliyet"] = hide ? null : i.UnitCost, ["Tutar"] = hide ? null : i.Net,
            ["SonAlisFiyati"] = hide ? null : i.LastPurchasePrice, ["SatisFiyati"] = hide ? null : i.SalePrice
        })];
    }
}
