/*
 * The transport sends a single data function, and ResolveCall unpacks it before Execute runs the
 * logical tool. Execute and each tool check the user's rights through Can, which reloads the
 * menu's active user and company before it asks. Customer and material queries are scoped by the
 * user's customer access, which the menu loads, and they run on the company connection the menu
 * opens. Open does not return the screen to the caller. It appends an action to the caller's list,
 * and only a short status comes back.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>A customer card found within the user's customer access.</summary>
internal sealed record AllevikAiCustomer(int Id, string Code, string Name);

/// <summary>
/// The assistant's tools: screen search and opening over navigation.xml, customer balances,
/// material stocks and the dynamic trade report. Every tool demands the user's ERP rights on the
/// selected company first; nothing here writes.
/// </summary>
internal sealed class AllevikAiTools(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    DynamicSalesService sales, IWebHostEnvironment environment)
{
    /// <summary>
    /// The active user id and company id joined by a colon, for example "7:2". It relies on the
    /// menu having been loaded, which Execute's first Demand does before any tool reads it.
    /// </summary>
    string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}";

    internal async Task Demand(string program, CancellationToken ct)
    {
        if (!await Can(program, ct)) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// The menu is loaded first so the active user and company are current. The customer read right
    /// on the program is only asked for once the user can use the company.
    /// </summary>
    async Task<bool> Can(string program, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici!;
        return await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) && await identities.CustomerPermission(user, "Oku", ct, program);
    }

    /// <summary>Costs and stock amounts come from purchase lines, so they need the purchase report's right.</summary>
    internal Task DemandMaterialAmounts(CancellationToken ct) => Demand("3-3-1", ct);

    /// <summary>
    /// A missing id and a customer outside the user's access both return no row, so both become the
    /// same ErpAccessDeniedException. Two rows would make SingleOrDefault throw.
    /// </summary>
    internal async Task<AllevikAiCustomer> CustomerById(int id, CancellationToken ct) =>
        (await Customers("c.CariId=@id", ("@id", id), ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();

    /// <summary>
    /// The condition is SQL text joined into the query, while its value is always bound as a
    /// parameter. TOP(2) lets a caller tell one match from several without reading every match.
    /// </summary>
    async Task<List<AllevikAiCustomer>> Customers(string where, (string Name, object Value) arg, CancellationToken ct)
    {
        var access = await menu.CariYetkileriniYukleAsync(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var q = new SqlCommand("", c) { CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        q.Parameters.AddWithValue(arg.Name, arg.Value);
        // The command is created with empty text first, so the access scope can be built against
        // this same command before the final text is set.
        q.CommandText = "SELECT TOP(2) c.CariId,c.Kodu,c.Adi FROM dbo.Cariler c WHERE c.SirketKodu=@company AND " + where + " AND " + SqlAccessScope.Customer(q, access, "c");
        return (await SqlRowReader.Read(q, ct)).Select(r => new AllevikAiCustomer(Convert.ToInt32(r["CariId"]), Convert.ToString(r["Kodu"]) ?? "", Convert.ToString(r["Adi"]) ?? "")).ToList();
    }

    /// <summary>
    /// The transport carries every data query in the customer_balances tool, told apart by
    /// operation; find_screens and open_screen stand as they are.
    /// </summary>
    internal static JsonArray TransportDefinitionsFor(string message, string? source)
    {
        // Each definition lists its required names and sets additionalProperties to false, so the
        // model may send only the listed properties.
        JsonObject Tool(string name, string description, JsonObject properties, params string[] required) => new()
        {
            ["type"] = "function", ["name"] = name, ["description"] = description,
            ["parameters"] = new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = new JsonArray(required.Select(r => (JsonNode?)r).ToArray()), ["additionalProperties"] = false }
        };
        JsonObject Type(string type, string description) => new() { ["type"] = type, ["description"] = description };
        // The nested customer, stock and trade objects are typed only as "object", so their shapes
        // are described in this text for the model.
        var data = "operation=customer_balances: customer{search,order(code|balance_desc|balance_asc),limit}; operation=material_stocks: stock{search,order(code|stock_desc|stock_asc),limit,includeCost}; operation=dynamic_trade_report: trade{mode(sales|purchases),from,to,groupBy,search,customers,categories}.";
        if (!string.IsNullOrEmpty(source)) data += " Son veri kaynağı: " + source + ".";
        return
        [
            Tool("find_screens", "ERP ekranlarını ad veya kod parçasıyla arar.", new JsonObject { ["search"] = Type("string", "Ekran adı veya kodu") }, "search"),
            Tool("customer_balances", "Veri sorguları. " + data, new JsonObject
            {
                ["operation"] = Type("string", "customer_balances | material_stocks | dynamic_trade_report"),
                ["customer"] = Type("object", "Cari sorgusu veya null"), ["stock"] = Type("object", "Stok sorgusu veya null"), ["trade"] = Type("object", "Satış/alım sorgusu veya null")
            }, "operation"),
            Tool("open_screen", "Ekranı açar: code, customerCode, report, from, to; code=ai-data ile data tablosu.", new JsonObject
            {
                ["code"] = Type("string", "Program kodu veya ai-data"), ["customerCode"] = Type("string", "Cari kodu"), ["report"] = Type("boolean", "Cari hareket raporu"),
                ["from"] = Type("string", "yyyy-MM-dd"), ["to"] = Type("string", "yyyy-MM-dd"), ["data"] = Type("object", "ai-data tablosu")
            }, "code")
        ];
    }

    /// <summary>Turns a transport call into the logical tool and its own arguments.</summary>
    internal static (string, JsonObject) ResolveCall(string name, JsonObject args)
    {
        // Other tools, and a customer_balances call with no operation, pass through unchanged. For
        // example, operation "material_stocks" with stock {"search":"vida"} becomes
        // ("material_stocks", {"search":"vida"}), and a missing stock object becomes an empty
        // object. The clone detaches the node from its parent.
        if (name != "customer_balances" || args["operation"] is null) return (name, args);
        var operation = args["operation"]!.GetValue<string>();
        var key = operation switch { "customer_balances" => "customer", "material_stocks" => "stock", "dynamic_trade_report" => "trade", _ => throw new ArgumentException("Araç işlemi geçersiz.") };
        return (operation, (args[key] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject());
    }

    /// <summary>
    /// Every tool first needs the "47-001" right. The data tools and Open then demand their own
    /// program right on top of it.
    /// </summary>
    internal async Task<object> Execute(string tool, JsonObject args, List<object> actions, CancellationToken ct)
    {
        await Demand("47-001", ct);
        return tool switch
        {
            "find_screens" => await FindScreens(args, ct),
            "customer_balances" => await Balances(args, ct),
            "material_stocks" => await Stocks(args, ct),
            "dynamic_trade_report" => await AllevikAiTradeReport.Query(sales, args, Scope, ct),
            "open_screen" => await Open(args, actions, ct),
            _ => throw new ArgumentException("Bilinmeyen araç: " + tool)
        };
    }

    /// <summary>
    /// A missing key gives "". A value that is not a JSON string makes GetValue throw.
    /// </summary>
    static string Arg(JsonObject args, string key) => args[key]?.GetValue<string>() ?? "";

    /// <summary>
    /// A missing limit gives 20, and any other value is clamped to 1..100, so 500 becomes 100 and 0
    /// becomes 1.
    /// </summary>
    static int Limit(JsonObject args) => args["limit"]?.GetValue<int>() is { } limit ? Math.Clamp(limit, 1, 100) : 20;

    /// <summary>
    /// navigation.xml is read again on each call. Only items directly under a module or under one
    /// level of folders are found.
    /// </summary>
    IEnumerable<NavigationItem> Screens() => NavigationCatalog.Load(Path.Combine(environment.ContentRootPath, "Configuration", "navigation.xml"))
        .Modules.SelectMany(m => m.Items.Concat(m.Folders.SelectMany(f => f.Items)));

    async Task<object> FindScreens(JsonObject args, CancellationToken ct)
    {
        // An empty search matches nothing. Names are compared after normalization, and codes must
        // equal the normalized search exactly.
        var search = AllevikAiNavigation.Normalize(Arg(args, "search")).Trim();
        var found = new List<object>();
        // Results stop at ten screens. Can is checked per candidate, so screens the user cannot
        // read are skipped and do not count toward the ten.
        foreach (var item in Screens().Where(i => search.Length > 0 && (AllevikAiNavigation.Normalize(i.Name).Contains(search) || i.Code == search)))
            if (found.Count < 10 && await Can(item.Code, ct)) found.Add(new { code = item.Code, name = item.Name });
        return new { status = found.Count == 0 ? "not_found" : "ok", screens = found };
    }

    async Task<object> Balances(JsonObject args, CancellationToken ct)
    {
        // Balances need the "4-1-1" right as well as "47-001".
        await Demand("4-1-1", ct);
        // ORDER BY text comes only from this fixed map and is never built from input, so an
        // unknown order throws. For example, "balance_desc" sorts by balance with the customer
        // code as a tiebreak.
        var order = Arg(args, "order") switch { "balance_desc" => "b.balance DESC,c.Kodu", "balance_asc" => "b.balance,c.Kodu", "" or "code" => "c.Kodu", _ => throw new ArgumentException("Sıralama geçersiz.") };
        var search = Arg(args, "search");
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var access = await menu.CariYetkileriniYukleAsync(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var q = new SqlCommand("", c) { CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@search", search); q.Parameters.AddWithValue("@take", Limit(args));
        // The balance is the sum of Borc minus Alacak per customer, and it is NULL when the
        // customer has no movements. COUNT(*) OVER() is computed before TOP, so total counts every
        // match, not just the rows taken. An empty @search disables the text filter.
        q.CommandText = "SELECT TOP(@take) c.Kodu code,c.Adi name,b.balance,COUNT(*) OVER() total FROM dbo.Cariler c OUTER APPLY(SELECT SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)) balance FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=c.CariId)b"
            + " WHERE c.SirketKodu=@company AND " + SqlAccessScope.Customer(q, access, "c") + " AND (@search=N'' OR CHARINDEX(@search,c.Kodu)>0 OR CHARINDEX(@search,c.Adi)>0) ORDER BY " + order;
        var rows = await SqlRowReader.Read(q, ct);
        // Every row carries the same total, so it is read from the first row, and no rows gives 0.
        var total = rows.Count == 0 ? 0 : Convert.ToInt32(rows[0]["total"]);
        // balanceValue keeps the raw number for the tie check below. balance is tr-TR text, so
        // 1234.5 becomes "1.234,50".
        var items = rows.Select(r => new { code = r["code"], name = r["name"], balanceValue = r["balance"] is null ? (decimal?)null : Convert.ToDecimal(r["balance"]), balance = Money(r["balance"]), currency = "TRY" }).ToArray();
        // One match, or a sorted first row that no other row ties with, selects that customer.
        var selected = items.Length == 1 || items.Length > 1 && order.StartsWith("b.") && items[0].balanceValue != items[1].balanceValue ? items[0].code : null;
        // For example, 35 matches with limit 20 give total 35, 20 rows and truncated true.
        return new { status = items.Length == 0 ? "not_found" : "ok", source = "Cariler", total, truncated = total > items.Length, rows = items, selectedCustomerCode = selected };
    }

    async Task<object> Stocks(JsonObject args, CancellationToken ct)
    {
        // Stocks need the "1-1-1" right. Costs separately need the purchase report's right.
        await Demand("1-1-1", ct);
        var order = Arg(args, "order") switch { "stock_desc" => "s.stock DESC,m.Kodu", "stock_asc" => "s.stock,m.Kodu", "" or "code" => "m.Kodu", _ => throw new ArgumentException("Sıralama geçersiz.") };
        var search = Arg(args, "search");
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var cost = args["includeCost"]?.GetValue<bool>() == true;
        // A missing cost right does not fail the call: priceAccess becomes "forbidden", no costs
        // are read, and the caller can tell why costs are absent.
        var priceAccess = cost ? await Can("3-3-1", ct) ? "allowed" : "forbidden" : "not_requested";
        var access = await menu.CariYetkileriniYukleAsync(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var q = new SqlCommand("", c) { CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@search", search); q.Parameters.AddWithValue("@take", Limit(args));
        // Stock is the sum of AnaMiktari times GirisCikisKodu over document lines, and it is 0
        // when a material has no lines. Total counts every match before TOP, as in Balances.
        q.CommandText = "SELECT TOP(@take) m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 unit,ISNULL(s.stock,0) stock,COUNT(*) OVER() total FROM dbo.Malzemeler m OUTER APPLY(SELECT SUM(d.AnaMiktari*d.GirisCikisKodu) stock FROM dbo.BelgeDetaylari d WHERE d.SirketKodu=@company AND d.MalzemeId=m.MalzemeId)s"
            + " WHERE m.SirketKodu=@company AND " + MaterialService.Scope(q, access, "m") + " AND (@search=N'' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0) ORDER BY " + order;
        var rows = await SqlRowReader.Read(q, ct);
        // The last purchase, else the last production entry, else the opening entry, with its date.
        var costs = priceAccess == "allowed" ? await SqlMaterialAiCostReader.Read(c, menu.SirketNo!, rows.Select(r => Convert.ToInt32(r["id"])).ToArray(), settings.CommandTimeoutSeconds, ct) : null;
        var items = new List<Dictionary<string, object?>>();
        foreach (var r in rows)
        {
            var row = new Dictionary<string, object?> { ["code"] = r["code"], ["name"] = r["name"], ["unit"] = r["unit"], ["stock"] = Convert.ToDecimal(r["stock"]) };
            // Costs are keyed by material id. A material without a found cost keeps only the base
            // fields. stockValue is unitCost times stock, so 12.5 × 8 gives 100.
            if (costs?.GetValueOrDefault(Convert.ToInt32(r["id"])) is { } found)
            { row["unitCost"] = found.Value; row["costSource"] = found.Source; row["costDate"] = found.Date; row["stockValue"] = found.Value * (decimal)row["stock"]!; }
            items.Add(row);
        }
        var total = rows.Count == 0 ? 0 : Convert.ToInt32(rows[0]["total"]);
        // priceAccess is always returned, so the caller can tell a forbidden cost from one that
        // was not asked for.
        return new { status = items.Count == 0 ? "not_found" : "ok", source = "Malzemeler", total, truncated = total > items.Count, priceAccess, rows = items };
    }

    async Task<object> Open(JsonObject args, List<object> actions, CancellationToken ct)
    {
        var code = Arg(args, "code");
        // The ai-data table is built from the model's data, tagged with Scope and queued. No
        // navigation screen is looked up.
        if (code == "ai-data")
        {
            var dataSet = AllevikAiPreparedData.FromModel(args["data"] as JsonObject ?? throw new ArgumentException("ai-data için data tablosu gerekir."), Scope);
            dataSet["source"] = "Allevik AI tarafından hazırlanan veri";
            actions.Add(new { code, dataSet });
            return new { status = "ok", opened = code };
        }
        // The code must name a navigation screen, and only then is the user's read right on that
        // screen demanded.
        var screen = Screens().FirstOrDefault(i => i.Code == code) ?? throw new ArgumentException("Ekran bulunamadı: " + code);
        await Demand(code, ct);
        var report = args["report"]?.GetValue<bool>() == true;
        if (report && code != "4-2-5") throw new ArgumentException("Rapor yalnız cari hareketleri (4-2-5) için açılır.");
        AllevikAiCustomer? customer = null;
        var customerCode = Arg(args, "customerCode");
        // A customer is resolved only for screens "4-2-5" and "4-3-31", and only within the user's
        // customer access. For other screens the code is ignored. No match and several matches
        // both return not_found instead of throwing.
        if (customerCode.Length > 0 && code is "4-2-5" or "4-3-31")
        {
            var found = await Customers("c.Kodu=@code", ("@code", customerCode), ct);
            if (found.Count != 1) return new { status = "not_found", message = "Cari bulunamadı: " + customerCode };
            customer = found[0];
        }
        DateOnly? from = null, to = null;
        if (report)
        {
            // Both dates must parse exactly as yyyy-MM-dd, so a single-digit month or day fails.
            // The range is then checked by AllevikAiReportPeriod.
            if (!DateOnly.TryParseExact(Arg(args, "from"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                || !DateOnly.TryParseExact(Arg(args, "to"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
                throw new ArgumentException("Rapor tarihleri yyyy-MM-dd olmalıdır.");
            from = start; to = end;
            AllevikAiReportPeriod.Validate(new AllevikAiReportPeriod(from.Value, to.Value));
        }
        // The caller receives the full action through the list, and the model receives only the
        // short status returned below. preserveCustomer is false unless it is sent as true.
        actions.Add(new
        {
            code, title = screen.Name, customer = customer is null ? null : new { id = customer.Id, code = customer.Code, name = customer.Name },
            reportKind = report ? "customer-movements" : null, from, to, preserveCustomer = args["preserveCustomer"]?.GetValue<bool>() == true
        });
        return new { status = "ok", opened = code, title = screen.Name, customer = customer?.Code };
    }

    /// <summary>
    /// Null stays null, and other values are formatted with two decimals in tr-TR.
    /// </summary>
    static string? Money(object? value) => value is null ? null : Convert.ToDecimal(value).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
}
