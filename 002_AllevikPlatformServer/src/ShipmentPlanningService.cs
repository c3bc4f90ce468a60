using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The pending-order logistics console: the open sales orders (2-2-3) under the order list's read
/// right and scope, with the customer's or branch's place, and per order and material category the
/// open quantity's amount, net and gross kg and m³ (PendingOrderConsoleSql, PendingOrderMeasures).
/// Users whose amounts are hidden read no amount.
/// </summary>
internal sealed class ShipmentPlanningService(OrderEditorService orders, FormMenu menu, ErpDatabaseSettings settings, IConfiguration config)
{
    static readonly string[] Tables = ["Siparisler", "SiparisDetaylari", "Cariler", "CariSube", "CariBolgeTanimlari", "Malzemeler", "MalzemeKategorileri"];

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/shipment-planning/pending-orders", (ShipmentPlanningService s, CancellationToken ct) => Run(() => s.PendingOrders(ct)));
    }

    internal async Task<object> PendingOrders(CancellationToken ct)
    {
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda bekleyen sipariş konsolu kullanılamıyor.", 409);
        var (context, scope) = await orders.ReadScope("sales", ct, true);
        var hidePrices = !menu.AktifKullanici.Admin && context.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true;
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var (command, available) = Command(await SqlInvoiceReader.Schema(connection, ct, Tables), context.Access, scope, hidePrices, menu.SirketNo);
        using (command)
        {
            command.Connection = connection;
            command.CommandTimeout = settings.CommandTimeoutSeconds;
            await using var reader = await command.ExecuteReaderAsync(ct);
            var items = await SqlRowReader.Rows(reader, ct);
            await reader.NextResultAsync(ct);
            await PendingOrderConsoleSql.Measures(reader, items, available, hidePrices, ct);
            return new { items };
        }
    }

    /// <summary>
    /// One batch: the open sales orders within scope, with their place, into #filtered and as the
    /// first result; then their open lines (PendingOrderConsoleSql.Lines), departments bound as
    /// @dep0.. in the access's order.
    /// </summary>
    internal static (SqlCommand Command, bool Available) Command(Dictionary<string, HashSet<string>> schema, CustomerAccess access, string scope, bool hidePrices, string company)
    {
        var (lines, available) = PendingOrderConsoleSql.Lines(schema, access, hidePrices);
        var command = new SqlCommand("SELECT b.SiparisId id,b.No,b.Tarih,c.Kodu CariKodu,c.Adi CariAdi," + string.Join(',', PendingOrderConsoleSql.Geography(schema))
            + " INTO #filtered FROM dbo.Siparisler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.Turu=2 AND "
            + PendingOrderConsoleSql.ActiveHeaderCondition + " AND " + scope + ";SELECT * FROM #filtered ORDER BY id;" + lines);
        command.Parameters.AddWithValue("@company", company);
        for (var i = 0; i < access.Departments.Count; i++) command.Parameters.AddWithValue("@dep" + i, access.Departments[i]);
        return (command, available);
    }

    static async Task<IResult> Run(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Satış siparişleri için yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Bekleyen siparişler okunamadı."); }
    }
}
