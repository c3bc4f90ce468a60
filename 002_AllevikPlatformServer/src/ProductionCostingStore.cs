/*
 * Loads one company's production-costing sources inside a single SQL transaction, checks the
 * user's access to each row, and hands the rows to ProductionCosting for the calculation. Load
 * reads every source table into a Data record of column-name dictionaries, and Calculate turns
 * those rows into costing groups, cost-center bindings, expenses, quantities and lot prices. Print
 * compares the data version and returns a report snapshot. Run takes a per-company application
 * lock and prices consumption by FIFO. With assign it also writes the calculated prices back into
 * the same row dictionaries and recalculates. Persist then sends the changed rows to the database
 * as XML.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

/// <summary>
/// The connection is used for every command but is not opened or disposed here. context supplies
/// the company, the user's access and permissions, and timeout is passed to every query.
/// </summary>
internal sealed class ProductionCostingStore(SqlConnection connection, ProductionCostingContext context, int timeout)
{
    /// <summary>
    /// The same column list feeds the movement query (with a d. prefix) and the lot-entry query, so
    /// Movement can read either result by these names.
    /// </summary>
    private const string MovementColumns = "ID,MalzemeId,BelgeId,SirketKodu,Tarih,Turu,GirisCikisKodu,AnaMiktari,BrmCarpani,Miktar,BrmFiyati,Net,Brut,GenelTutar,YansiyanAntrepoMasraflariNet,YansiyanAntrepoMasraflariFiyat,YansiyanGiderlerNet,YansiyanGiderlerNetFiyat,YansiyanDisTicaretMasraflari,YansiyanDisTicaretMasraflariFiyat,YansiyanFiyatFarkiHizmetBedeliGelirleri,YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,AmbarKodu,BolumKodu,LotId,Brm,BrmSira";
    /// <summary>
    /// Shreds the XML from Persist into #CostUpdates. Empty or absent attributes become NULL, which
    /// the UPDATE's COALESCE treats as "keep the stored value". The unique index needs one element
    /// per id, and Persist builds exactly one per movement row.
    /// </summary>
    private const string ReadUpdates = "DECLARE @document xml=CONVERT(xml,@updates); SELECT n.u.value('@id','int') id,n.u.value('@type','int') type,n.u.value('@voucher','int') voucher,n.u.value('@assigned','bit') assigned,NULLIF(n.u.value('@fifo','nvarchar(100)'),N'') fifo,NULLIF(n.u.value('@price','nvarchar(100)'),N'') price,NULLIF(n.u.value('@net','nvarchar(100)'),N'') net INTO #CostUpdates FROM @document.nodes('/updates/u') n(u); CREATE UNIQUE CLUSTERED INDEX IX_CostUpdates ON #CostUpdates(id); ";

    /// <summary>
    /// Holds one list per source query. Run mutates these row dictionaries in place (prices,
    /// FifoMaliyeti), and later Calculate and Persist calls read those changed values.
    /// </summary>
    private sealed record Data(List<Dictionary<string, object?>> Orders, List<Dictionary<string, object?>> Productions,
        List<Dictionary<string, object?>> Free, List<Dictionary<string, object?>> Vouchers, List<Dictionary<string, object?>> Movements,
        List<Dictionary<string, object?>> Materials, List<Dictionary<string, object?>> Recipes, List<Dictionary<string, object?>> Trees,
        List<Dictionary<string, object?>> Bindings, List<Dictionary<string, object?>> RecipeLines, List<Dictionary<string, object?>> Quantities,
        List<Dictionary<string, object?>> Expenses, List<Dictionary<string, object?>> Lots, List<Dictionary<string, object?>> LotEntries,
        List<Dictionary<string, object?>> Locked)
    {
        /// <summary>
        /// Print and Run compare this against the caller's version, to reject work based on sources
        /// that changed since the report was prepared.
        /// </summary>
        internal string Version => SectoralDefinitionStore.Version(this);
    }

    /// <summary>
    /// A null or missing value reads as 0, so callers that must tell "missing" from zero check
    /// GetValueOrDefault for null first.
    /// </summary>
    private static decimal N(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// Unlike N, this keeps null, so the optional Yansiyan amounts stay distinguishable from an
    /// explicit 0.
    /// </summary>
    private static decimal? Q(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is null ? null : Convert.ToDecimal(r.GetValueOrDefault(k), CultureInfo.InvariantCulture);
    private static int I(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// A null or missing value becomes "", which the department and scope checks treat as "no code
    /// set".
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Uses the indexer, so a missing key throws instead of defaulting. A null value converts to
    /// DateTime.MinValue.
    /// </summary>
    private static DateTime D(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToDateTime(r[k], CultureInfo.InvariantCulture);
    /// <summary>
    /// A row passes when the user is unrestricted, the row has no BolumKodu, or its BolumKodu is
    /// one of the user's departments.
    /// </summary>
    private bool Department(Dictionary<string, object?> r) => context.Access.Unrestricted || S(r, "BolumKodu") == "" || context.Access.Departments.Contains(S(r, "BolumKodu"));
    /// <summary>
    /// Checks both YetkiKodu and BolumKodu through MaterialCardRules.InScope. It is used for
    /// material cards and expense rows.
    /// </summary>
    private bool Allowed(Dictionary<string, object?> r) => MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments, S(r, "YetkiKodu"), S(r, "BolumKodu"));
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction t, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, args);
    /// <summary>
    /// Nullable Yansiyan columns go through Q so null survives. Other numeric nulls become 0, which
    /// is why Calculate and Run check AnaMiktari, Miktar and Tarih before converting.
    /// </summary>
    private static CostingMovement Movement(Dictionary<string, object?> r) => new(I(r, "ID"), I(r, "MalzemeId"), D(r, "Tarih"), I(r, "Turu"), I(r, "GirisCikisKodu"), N(r, "AnaMiktari"), N(r, "BrmCarpani"), N(r, "Miktar"), N(r, "BrmFiyati"), N(r, "Net"), Q(r, "YansiyanAntrepoMasraflariNet"), Q(r, "YansiyanAntrepoMasraflariFiyat"), Q(r, "YansiyanGiderlerNet"), Q(r, "YansiyanGiderlerNetFiyat"), Q(r, "YansiyanDisTicaretMasraflari"), Q(r, "YansiyanDisTicaretMasraflariFiyat"), Q(r, "YansiyanFiyatFarkiHizmetBedeliGelirleri"), Q(r, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"), S(r, "AmbarKodu"), S(r, "BolumKodu"), I(r, "LotId"));
    private static CostingProduct Product(Dictionary<string, object?> m) => new(I(m, "MalzemeId"), S(m, "Kodu"), S(m, "Adi"), S(m, "Kategorikodu"), S(m, "AltKategorikodu"));

    /// <summary>
    /// Every query runs on transaction t with lock hints, so the rows stay held until the caller
    /// commits or rolls back. The movement query must run before the voucher and lot queries
    /// because they take ids from its result.
    /// </summary>
    private async Task<Data> Load(SqlTransaction t, ProductionCostingFilter filter, CancellationToken ct)
    {
        // end is exclusive, at the start of the day after To. A row timed late on the To day still
        // passes Tarih<@end.
        var from = filter.From.Date; var end = filter.To.Date.AddDays(1);
        // Binds the company and the date range to each simple query.
        Task<List<Dictionary<string, object?>>> r(string sql) => Rows(t, sql, ct, ("@c", context.Company), ("@from", from), ("@end", end));
        var materials = await r("SELECT MalzemeId,SirketKodu,Kodu,Adi,Turu,YetkiKodu,BolumKodu,Brm1,Brm2,Brm3,Brm4,Brm2Carpan,Brm3Carpan,Brm4Carpan FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY MalzemeId");
        var orders = await r("SELECT IsEmriId,SirketKodu,No,MalzemeId,ReceteId,BolumKodu FROM dbo.UretimIsEmirleri WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY IsEmriId");
        // Only productions with Durumu=2 dated in the range are costed.
        var productions = await r("SELECT UretimId,SirketKodu,No,MalzemeId,IsEmriId,UrunAgaci,UrunAgaciId,Durumu,Tarih,BolumKodu FROM dbo.Uretimler WITH(HOLDLOCK) WHERE SirketKodu=@c AND Durumu=2 AND Tarih>=@from AND Tarih<@end ORDER BY UretimId");
        // Only free productions of Turu 10 or 11 are read. Calculate treats 11 as input and the
        // other as output.
        var free = await r("SELECT UretimId,SirketKodu,IsEmriId,Turu,Tarih,BolumKodu FROM dbo.SerbestUretimler WITH(HOLDLOCK) WHERE SirketKodu=@c AND Turu IN(10,11) AND Tarih>=@from AND Tarih<@end ORDER BY UretimId");
        // The OR has two branches. The first takes the full history up to end for any company
        // material of Turu 0-3 that has a Turu 25 outflow in range, which FIFO needs. The second
        // takes every row on a voucher linked to an in-range production or free production; it
        // checks company only on the voucher, so row company is rechecked in code. UPDLOCK covers
        // rows Run may rewrite.
        var movements = await Rows(t, "SELECT " + string.Join(',', MovementColumns.Split(',').Select(c => "d." + c)) + " FROM dbo.BelgeDetaylari d WITH(UPDLOCK,HOLDLOCK) WHERE (d.SirketKodu=@c AND EXISTS(SELECT 1 FROM dbo.Malzemeler mx WHERE mx.MalzemeId=d.MalzemeId AND mx.SirketKodu=@c AND mx.Turu IN(0,1,2,3)) AND d.Tarih<@end AND EXISTS(SELECT 1 FROM dbo.BelgeDetaylari s WITH(HOLDLOCK) WHERE s.SirketKodu=@c AND s.MalzemeId=d.MalzemeId AND s.Turu=25 AND s.GirisCikisKodu=-1 AND s.Tarih>=@from AND s.Tarih<@end)) OR EXISTS(SELECT 1 FROM dbo.MalzemeFisleri f WHERE f.Id=d.BelgeId AND f.Turu=d.Turu AND f.SirketKodu=@c AND (f.UretimId IN(SELECT UretimId FROM dbo.Uretimler WHERE SirketKodu=@c AND Durumu=2 AND Tarih>=@from AND Tarih<@end) OR f.SerbestUretimId IN(SELECT UretimId FROM dbo.SerbestUretimler WHERE SirketKodu=@c AND Turu IN(10,11) AND Tarih>=@from AND Tarih<@end))) ORDER BY d.ID", ct, ("@c", context.Company), ("@from", from), ("@end", end));
        // Adds vouchers referenced by loaded Turu 25/26/27 rows to those linked to in-range
        // productions, so Persist can find the voucher of any repriced row.
        var vouchers = await Rows(t, "SELECT * FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND (Id IN(SELECT CONVERT(int,value) FROM " + SqlXmlList.Rows("@vouchers") + ") OR UretimId IN(SELECT UretimId FROM dbo.Uretimler WHERE SirketKodu=@c AND Durumu=2 AND Tarih>=@from AND Tarih<@end) OR SerbestUretimId IN(SELECT UretimId FROM dbo.SerbestUretimler WHERE SirketKodu=@c AND Turu IN(10,11) AND Tarih>=@from AND Tarih<@end)) ORDER BY Id", ct, ("@c", context.Company), ("@from", from), ("@end", end), ("@vouchers", SqlXmlList.Serialize(movements.Where(m => I(m, "Turu") is 25 or 26 or 27).Select(m => I(m, "BelgeId")).Where(id => id > 0).Distinct())));
        var recipes = await r("SELECT ReceteId,SirketKodu,No,MalzemeId,BolumKodu FROM dbo.UretimReceteleri WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY ReceteId");
        var trees = await r("SELECT Id,SirketKodu,No,AnaMalzemeId,BolumKodu FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY Id");
        // Recipe and tree bindings share one shape. Tree is 0 or 1 to tell which table
        // DefinitionId refers to, and the column names come from the first SELECT.
        var bindings = await r("SELECT b.Id,b.ReceteId DefinitionId,b.MasrafMerkeziId,CONVERT(bit,0) Tree FROM dbo.UretimRecetesiMasrafMerkeziBaglanti b WITH(HOLDLOCK) JOIN dbo.UretimReceteleri r ON r.ReceteId=b.ReceteId WHERE r.SirketKodu=@c UNION ALL SELECT b.Id,b.AgacId,b.MasrafMerkeziId,CONVERT(bit,1) FROM dbo.UretimAgaciMasrafMerkeziBaglanti b WITH(HOLDLOCK) JOIN dbo.UrunAgaclari r ON r.Id=b.AgacId WHERE r.SirketKodu=@c ORDER BY Tree,DefinitionId,Id");
        var recipeLines = await r("SELECT d.Id,d.ReceteId,d.MalzemeId,d.FireHesaplanmayacak FROM dbo.UretimReceteDetaylari d WITH(HOLDLOCK) JOIN dbo.UretimReceteleri r ON r.ReceteId=d.ReceteId WHERE r.SirketKodu=@c ORDER BY d.Id");
        // SUM skips NULL, so Missing counts the null quantities separately and Calculate rejects
        // any relevant group with a gap. A material can appear once per department.
        var quantities = await r("SELECT MalzemeId,BolumKodu,SUM(AnaMiktari) Quantity,SUM(CASE WHEN AnaMiktari IS NULL THEN 1 ELSE 0 END) Missing FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@c AND Turu=26 AND GirisCikisKodu<>0 AND Tarih>=@from AND Tarih<@end GROUP BY MalzemeId,BolumKodu ORDER BY MalzemeId,BolumKodu");
        // Origin 0 rows come from BelgeDetaylari Turu 4/51 and origin 1 rows from
        // DemirbasBelgeDetaylari Turu 52. Amount is Net signed by GirisCikisKodu and is NULL if
        // either is NULL. Origin 1 rows carry no YetkiKodu or material department.
        var expenses = await r("SELECT 0 Origin,d.ID,d.MasrafMerkeziId,c.Adi CenterName,d.Tarih,d.BolumKodu,d.GirisCikisKodu*d.Net Amount,m.Kodu Code,COALESCE(m.Adi,d.Aciklama) Name,p.Kod AccountCode,p.Adi AccountName,m.YetkiKodu,m.BolumKodu MaterialDepartment FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@c LEFT JOIN dbo.MuhasebeHesapPlani p ON p.Kod=m.MuhasebeHesapAlis AND p.SirketKodu=@c LEFT JOIN dbo.MasrafMerkezleri c ON c.Id=d.MasrafMerkeziId AND c.SirketKodu=@c WHERE d.SirketKodu=@c AND d.Turu IN(4,51) AND d.Tarih>=@from AND d.Tarih<@end UNION ALL SELECT 1,d.ID,d.MasrafMerkeziId,c.Adi,d.Tarih,d.BolumKodu,d.GirisCikisKodu*d.Net,m.Kodu,m.Adi,p.Kod,p.Adi,CONVERT(nvarchar(50),NULL),CONVERT(nvarchar(50),NULL) FROM dbo.DemirbasBelgeDetaylari d WITH(HOLDLOCK) LEFT JOIN dbo.Demirbaslar m ON m.Id=d.DemirbasId AND m.SirketKodu=@c LEFT JOIN dbo.MuhasebeHesapPlani p ON p.Kod=m.MuhasebeHesabi AND p.SirketKodu=@c LEFT JOIN dbo.MasrafMerkezleri c ON c.Id=d.MasrafMerkeziId AND c.SirketKodu=@c WHERE d.SirketKodu=@c AND d.Turu=52 AND d.Tarih>=@from AND d.Tarih<@end ORDER BY Origin,ID,MasrafMerkeziId");
        // One serialized id list is reused by the lot and lot-entry queries.
        var lotIds = SqlXmlList.Serialize(movements.Where(m => I(m, "LotId") > 0).Select(m => I(m, "LotId")).Distinct());
        // This query does not filter lots by company; Calculate compares FIRMA for each lot a line
        // uses.
        var lots = await Rows(t, "SELECT * FROM dbo.TBL_DEPO_LOTURUNYERI WITH(HOLDLOCK) WHERE ID IN(SELECT CONVERT(int,value) FROM " + SqlXmlList.Rows("@ids") + ") ORDER BY ID", ct, ("@ids", lotIds));
        // Turu 1 and 11 rows of the used lots; Calculate prices each lot from them.
        var lotEntries = await Rows(t, $"SELECT {MovementColumns} FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@c AND Turu IN(1,11) AND LotId IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@ids")}) ORDER BY ID", ct, ("@c", context.Company), ("@ids", lotIds));
        // At most one row: the newest voucher with MaliyetHesaplandıKapandi set.
        var locked = await r("SELECT TOP(1) Id,Tarih,BolumKodu FROM dbo.MalzemeFisleri WITH(HOLDLOCK) WHERE SirketKodu=@c AND MaliyetHesaplandıKapandi=1 ORDER BY Id DESC");
        return new Data(orders, productions, free, vouchers, movements, materials, recipes, trees, bindings, recipeLines, quantities, expenses, lots, lotEntries, locked);
    }

    /// <summary>
    /// Read-only path that needs price permission. It returns a snapshot only if the sources still
    /// match the version the caller prepared.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(ProductionCostingFilter filter, string version, CancellationToken ct)
    {
        if (!context.CanPrices) throw new ErpAccessDeniedException();
        ProductionCosting.Validate(filter);
        // RepeatableRead keeps the rows read by Load locked, so the version check and the
        // calculation see the same data.
        var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        try
        {
            var data = await Load(t, filter, ct);
            // 409 tells the client to prepare again. The transaction is disposed without commit,
            // which rolls it back.
            if (data.Version != version) throw new CardRuleException("Maliyet kaynakları değişti. Önce raporu yeniden hazırlayın.", 409);
            var report = ProductionCostingPrint.Snapshot(Calculate(data, filter, ct));
            await t.CommitAsync(ct);
            return report;
        }
        finally { t.Dispose(); }
    }

    /// <summary>
    /// Performs no database access; it validates access and completeness of the loaded rows, then
    /// builds groups and calls ProductionCosting.Calculate. Any missing card, foreign row or
    /// incomplete value throws, so no partial result is returned.
    /// </summary>
    private CostingResult Calculate(Data data, ProductionCostingFilter filter, CancellationToken ct)
    {
        // ToDictionary throws on a duplicate key, so each id must appear once in its list.
        var materials = data.Materials.ToDictionary(m => I(m, "MalzemeId"));
        var recipes = data.Recipes.ToDictionary(r => I(r, "ReceteId"));
        var trees = data.Trees.ToDictionary(r => I(r, "Id"));
        // Voucher ids are matched together with Turu, the same pairing the SQL joins use.
        var byVoucher = data.Movements.ToLookup(r => (I(r, "BelgeId"), I(r, "Turu")));
        var productionVouchers = data.Vouchers.Where(v => I(v, "UretimId") > 0).ToLookup(v => I(v, "UretimId"));
        var freeVouchers = data.Vouchers.Where(v => I(v, "SerbestUretimId") > 0).ToLookup(v => I(v, "SerbestUretimId"));
        var recipeLines = data.RecipeLines.ToLookup(l => (I(l, "ReceteId"), I(l, "MalzemeId")));
        var lots = data.Lots.ToDictionary(l => I(l, "ID"));
        var freesByOrder = data.Free.ToLookup(p => I(p, "IsEmriId"));
        // Rows whose UrunAgaci is not exactly true (false or null) are grouped under their work
        // order; tree productions are handled separately below.
        var normalByOrder = data.Productions.Where(p => p.GetValueOrDefault("UrunAgaci") is not true).ToLookup(p => I(p, "IsEmriId"));
        var groups = new List<CostingGroup>();
        // A material missing from the company list is treated the same as one outside the user's
        // scope.
        Dictionary<string, object?> material(int id) { if (!materials.TryGetValue(id, out var m) || !Allowed(m)) throw new ErpAccessDeniedException(); return m; }
        // Builds costing lines from the given vouchers. For free productions every
        // nonzero-direction row is taken and direction is ignored. Otherwise only rows whose
        // GirisCikisKodu equals direction are taken. With direction -1, a voucher holding rows of
        // -1 and 1 contributes only the -1 rows.
        CostingLine[] lines(IEnumerable<Dictionary<string, object?>> vouchers, int recipe, bool isFree, int direction)
        {
            var buffer = new List<CostingLine>();
            var materialRows = vouchers.ToArray();
            // A production without its voucher stops the whole calculation, not just that group.
            if (materialRows.Length == 0) throw new CardRuleException("Üretimin bağlı malzeme fişi bulunamadı; maliyet ataması yapılmadı.", 409);
            foreach (var voucher in materialRows)
            {
                if (!Department(voucher)) throw new ErpAccessDeniedException();
                var rows = byVoucher[(I(voucher, "Id"), I(voucher, "Turu"))].Where(r => isFree ? I(r, "GirisCikisKodu") != 0 : I(r, "GirisCikisKodu") == direction);
                foreach (var row in rows)
                {
                    if (S(row, "SirketKodu") != context.Company || !Department(row)) throw new ErpAccessDeniedException();
                    var m = material(I(row, "MalzemeId"));
                    // These checks run before Movement, which would otherwise turn null quantities
                    // into 0.
                    if (row.GetValueOrDefault("Tarih") is not DateTime || row.GetValueOrDefault("AnaMiktari") is null || row.GetValueOrDefault("Miktar") is null) throw new CardRuleException("Üretim satırının tarih veya miktar bilgisi eksik; maliyet ataması yapılmadı.", 409);
                    // BrmCarpani 0 is passed as 1 and BrmSira 0 as 1, so InvoiceUnits.Resolve gets
                    // a usable unit line. The unit name and factor it returns replace the row's
                    // own.
                    var factor = N(row, "BrmCarpani");
                    var unitLine = new InvoiceLineInput(0, I(m, "MalzemeId"), S(row, "Brm"), N(row, "Miktar"), 0, 0, Array.Empty<decimal>(), "",
                        I(row, "BrmSira") is 0 ? 1 : I(row, "BrmSira"), factor == 0 ? 1 : factor);
                    var unit = InvoiceUnits.Resolve(m, unitLine);
                    // A lot must have been loaded and belong to this company.
                    if (I(row, "LotId") > 0 && (!lots.TryGetValue(I(row, "LotId"), out var itemLot) || S(itemLot, "FIRMA") != context.Company)) throw new ErpAccessDeniedException();
                    // The flag is true only when the first recipe line for this material has
                    // FireHesaplanmayacak set. Tree groups pass recipe 0. A row without a known
                    // lot gets an empty lot number.
                    buffer.Add(new CostingLine(Movement(row) with { UnitFactor = unit.Factor }, unit.Name, isFree,
                        recipeLines[(recipe, I(row, "MalzemeId"))].FirstOrDefault()?.GetValueOrDefault("FireHesaplanmayacak") is true,
                        lots.TryGetValue(I(row, "LotId"), out var lot) ? S(lot, "LOTNO") : "", Product(m)));
                }
            }
            return buffer.ToArray();
        }
        // Orders outside the user's departments are skipped silently; a group's production or
        // voucher outside them throws instead.
        foreach (var o in data.Orders.Where(Department))
        {
            if (!materials.TryGetValue(I(o, "MalzemeId"), out var product))
            {
                // A missing product card is only an error when the order has in-range productions.
                if (normalByOrder[I(o, "IsEmriId")].Any() || freesByOrder[I(o, "IsEmriId")].Any()) throw new CardRuleException("Üretim iş emrinin ürün kartı bulunamadı; işlem geri alındı.", 409);
                continue;
            }
            // Out-of-scope products are skipped, not rejected.
            if (!Allowed(product)) continue;
            var recipeId = I(o, "ReceteId");
            if (!recipes.TryGetValue(recipeId, out var recipe))
            {
                if (normalByOrder[I(o, "IsEmriId")].Any() || freesByOrder[I(o, "IsEmriId")].Any()) throw new CardRuleException("İş emrinin reçetesi bulunamadı; maliyet ataması yapılmadı.", 409);
                continue;
            }
            // The recipe was found, so its department must be allowed.
            if (!Department(recipe)) throw new ErpAccessDeniedException();
            var inputs = new List<CostingLine>(); var outputs = new List<CostingLine>();
            foreach (var f in freesByOrder[I(o, "IsEmriId")])
            {
                if (!Department(f)) throw new ErpAccessDeniedException();
                // Only the first voucher of each free production is used.
                var voucher = freeVouchers[I(f, "UretimId")].Take(1);
                if (I(f, "Turu") == 11) inputs.AddRange(lines(voucher, recipeId, true, -1)); else outputs.AddRange(lines(voucher, recipeId, true, 1));
            }
            // Each normal production contributes its first Turu 25 voucher as inputs and its first
            // Turu 26 voucher as outputs. If either is absent, lines throws.
            foreach (var p in normalByOrder[I(o, "IsEmriId")])
            {
                if (!Department(p)) throw new ErpAccessDeniedException();
                inputs.AddRange(lines(productionVouchers[I(p, "UretimId")].Where(v => I(v, "Turu") == 25).Take(1), recipeId, false, -1));
                outputs.AddRange(lines(productionVouchers[I(p, "UretimId")].Where(v => I(v, "Turu") == 26).Take(1), recipeId, false, 1));
            }
            // An order with no in-range production still yields a group with empty lines, and its
            // recipe counts as relevant below.
            groups.Add(new(I(o, "IsEmriId"), S(o, "No"), recipeId, false, Product(product), inputs.ToArray(), outputs.ToArray()));
        }
        // Unlike orders, a tree production with a missing product card throws instead of being
        // skipped.
        foreach (var p in data.Productions.Where(p => p.GetValueOrDefault("UrunAgaci") is true && Department(p)))
        {
            if (!materials.TryGetValue(I(p, "MalzemeId"), out var product)) throw new CardRuleException("Ürün ağacı üretiminin ürün kartı bulunamadı; işlem geri alındı.", 409);
            if (!Allowed(product)) continue;
            var treeId = I(p, "UrunAgaciId");
            if (!trees.TryGetValue(treeId, out var tree)) throw new CardRuleException("Üretimin ürün ağacı bulunamadı; maliyet ataması yapılmadı.", 409);
            if (!Department(tree)) throw new ErpAccessDeniedException();
            var productionId = I(p, "UretimId");
            groups.Add(new(productionId, S(p, "No"), treeId, true, Product(product), lines(productionVouchers[productionId].Where(v => I(v, "Turu") == 25).Take(1), 0, false, -1),
                lines(productionVouchers[productionId].Where(v => I(v, "Turu") == 26).Take(1), 0, false, 1)));
        }
        // The trees or recipes indexer throws if a binding's definition was not loaded. The
        // product is null when the material card is absent.
        var bindings = data.Bindings.Select(b => { var tree = b.GetValueOrDefault("Tree") is true; var id = I(b, "DefinitionId"); var definition = (tree ? trees : recipes)[id]; return new CostingBinding(id, tree, I(b, "MasrafMerkeziId"), I(definition, tree ? "AnaMalzemeId" : "MalzemeId"), S(definition, "No"), materials.TryGetValue(I(definition, tree ? "AnaMalzemeId" : "MalzemeId"), out var m) ? Product(m) : null); }).ToArray();
        // relevant holds the definitions used by this run's groups. relevantCenters holds the
        // centers bound to them, keyed with Tree.
        var relevant = groups.Select(g => (g.Tree, g.DefinitionId)).ToHashSet();
        var relevantCenters = bindings.Where(b => relevant.Contains((b.Tree, b.DefinitionId))).Select(b => (b.Tree, b.CenterId)).ToHashSet();
        // Each relevant binding's product must be a readable material card.
        foreach (var binding in bindings.Where(b => relevant.Contains((b.Tree, b.DefinitionId)))) material(binding.ProductId);
        // All products bound to those centers, including ones from definitions outside this run,
        // because their quantities are checked and passed on next.
        var denominatorProducts = bindings.Where(b => relevantCenters.Contains((b.Tree, b.CenterId))).Select(b => b.ProductId).ToHashSet();
        // A quantity group with any null AnaMiktari rejects the calculation instead of giving a
        // partial share.
        foreach (var q in data.Quantities.Where(q => denominatorProducts.Contains(I(q, "MalzemeId")))) { material(I(q, "MalzemeId")); if (!Department(q)) throw new ErpAccessDeniedException(); if (I(q, "Missing") > 0) throw new CardRuleException("Masraf dağılımındaki üretim miktarı eksik; kısmi maliyet hesaplanmadı.", 409); }
        // The Tree flag is dropped here, so an expense matches a center id however the center is
        // bound.
        var centerIds = relevantCenters.Select(c => c.Item2).ToHashSet();
        var expenses = data.Expenses.Where(e => centerIds.Contains(I(e, "MasrafMerkeziId"))).ToArray();
        // Each expense must pass the row department, the YetkiKodu/BolumKodu scope and, when set
        // and the user is restricted, the material's own department.
        foreach (var e in expenses) if (!Department(e) || !Allowed(e) || !context.Access.Unrestricted && S(e, "MaterialDepartment") != "" && !context.Access.Departments.Contains(S(e, "MaterialDepartment"))) throw new ErpAccessDeniedException();
        if (expenses.Any(e => e.GetValueOrDefault("Amount") is null)) throw new CardRuleException("Masraf hareketinin yönü veya net tutarı eksik; kısmi maliyet hesaplanmadı.", 409);
        // Only lots consumed by group inputs are validated; entries of other loaded lots are not
        // checked here.
        var usedLots = groups.SelectMany(g => g.Inputs).Select(l => l.Movement.LotId).Where(id => id > 0).ToHashSet();
        foreach (var l in data.LotEntries.Where(l => usedLots.Contains(I(l, "LotId")))) { material(I(l, "MalzemeId")); if (!Department(l)) throw new ErpAccessDeniedException(); if (l.GetValueOrDefault("AnaMiktari") is null || l.GetValueOrDefault("Net") is null) throw new CardRuleException("Lot girişinin miktar veya net tutarı eksik; maliyet hesaplanamadı.", 409); }
        // Quantities are summed across departments per material. Lot prices are computed for every
        // loaded lot from its entry rows.
        return ProductionCosting.Calculate(filter, groups.ToArray(), bindings, expenses.Select(e => new CostingExpense(I(e, "MasrafMerkeziId"), S(e, "CenterName"), D(e, "Tarih"), N(e, "Amount"), S(e, "Code"), S(e, "Name"), S(e, "AccountCode"), S(e, "AccountName"))).ToArray(), data.Quantities.GroupBy(q => I(q, "MalzemeId")).ToDictionary(g => g.Key, g => g.Sum(q => N(q, "Quantity"))), data.LotEntries.GroupBy(r => I(r, "LotId")).ToDictionary(g => g.Key, g => ProductionCosting.LotPrice(g.Select(Movement))), ct);
    }

    /// <summary>
    /// Prepares (assign false) or assigns (assign true) costs in one Serializable transaction.
    /// Either path writes FIFO values and repriced rows. Only assign writes calculated prices and
    /// can set the voucher lock flag.
    /// </summary>
    internal async Task<object> Run(ProductionCostingRequest request, bool assign, CancellationToken ct)
    {
        // A request from another user/company session is rejected before any database work.
        if (request.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        if (!context.CanPrices || (assign && !context.Admin)) throw new ErpAccessDeniedException();
        ProductionCosting.Validate(request.Filter);
        using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // An exclusive application lock per company, owned by the transaction and released
            // with it. With LockTimeout 0 a busy lock fails at once instead of waiting.
            var locked=await Rows(t, "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=0; SELECT @r Result", ct, ("@resource","Web App:ProductionCosting:"+context.Company));
            // sp_getapplock returns a negative result when the lock is not granted.
            if(I(locked.Single(),"Result")<0) throw new CardRuleException("Bu şirket için maliyetlendirme işlemi sürüyor. Tamamlandıktan sonra yeniden deneyin.",409);
            var data = await Load(t, request.Filter, ct);
            // Assign needs the version from a previous prepare; a missing or stale one is
            // rejected.
            if (assign && (string.IsNullOrEmpty(request.Version) || request.Version != data.Version)) throw new CardRuleException("Maliyet kaynakları değişti. Önce Hazırla ile sonucu yenileyin.", 409);
            // The result is discarded. This call runs all of Calculate's access and completeness
            // checks before any row is changed.
            Calculate(data, request.Filter, ct);
            var materialIndex = data.Materials.ToDictionary(m => I(m, "MalzemeId"));
            // Materials with an in-range Turu 25 outflow (GirisCikisKodu -1) whose card is in
            // scope and of Turu 0-3. This repeats the SQL's first branch and adds the row company
            // and scope checks.
            var candidates = data.Movements.Where(m => S(m, "SirketKodu") == context.Company && I(m, "Turu") == 25 && I(m, "GirisCikisKodu") == -1 && D(m, "Tarih") >= request.Filter.From.Date && D(m, "Tarih") < request.Filter.To.Date.AddDays(1) && materialIndex.TryGetValue(I(m, "MalzemeId"), out var md) && Allowed(md) && I(md, "Turu") is >= 0 and <= 3).Select(m => I(m, "MalzemeId")).ToHashSet();
            // The full history of those materials up to end, in load order (by ID), forms the FIFO
            // input.
            var fifoSource = data.Movements.Where(m => candidates.Contains(I(m, "MalzemeId")) && D(m, "Tarih") < request.Filter.To.Date.AddDays(1)).ToArray();
            // Rows with direction 0 may lack AnaMiktari; any other row must have it.
            foreach (var r in fifoSource) { if (!Department(r)) throw new ErpAccessDeniedException(); if (I(r, "GirisCikisKodu") != 0 && r.GetValueOrDefault("AnaMiktari") is null) throw new CardRuleException("FIFO hareketinin ana miktarı eksik; işlem geri alındı.", 409); }
            var fifo = ProductionCosting.Fifo(fifoSource.Select(Movement), ct); var byId = data.Movements.ToDictionary(r => I(r, "ID")); var repriced = new HashSet<int>();
            // Each FIFO row gets FifoMaliyeti in memory. Rows marked for repricing also get new
            // prices and are remembered for Persist.
            foreach (var v in fifo) { var r = byId[v.Id]; r["FifoMaliyeti"] = v.Price; if (v.Reprice) { SetPrice(r, v.Price); repriced.Add(v.Id); } }
            // Vouchers that hold repriced rows must be within the user's departments.
            var repricedVouchers = data.Movements.Where(m => repriced.Contains(I(m, "ID"))).Select(m => (I(m, "BelgeId"), I(m, "Turu"))).ToHashSet();
            var affectedVouchers = data.Vouchers.Where(v => repricedVouchers.Contains((I(v, "Id"), I(v, "Turu")))).ToArray();
            foreach (var v in affectedVouchers) if (!Department(v)) throw new ErpAccessDeniedException();
            // Locked has at most one row, so a locked voucher outside the user's departments, or
            // one without a date, produces no prompt.
            var selectedLocked = data.Locked.FirstOrDefault(Department);
            if ((selectedLocked?.GetValueOrDefault("Tarih") is not DateTime)) selectedLocked = null;
            // Assign over a locked voucher needs explicit confirmation in the request.
            if (assign && selectedLocked is not null && !request.ConfirmLocked) throw new CardRuleException("Son maliyet ataması kilitli fiş tarihi: " + D(selectedLocked, "Tarih").ToString("dd.MM.yyyy") + ". Devam etmek için kilitli fiş bildirimini onaylayın.", 409);
            // Recalculated so the report reflects the FIFO repricing.
            var result = Calculate(data, request.Filter, ct);
            // Runs exactly two rounds. Each writes result.Prices into the rows, then recalculates
            // from those rows, so the second round sees the first round's prices.
            if (assign) for (var round = 0; round < 2; round++)
                {
                    // byId throws if a priced id is not among the loaded movements.
                    foreach (var (id, price) in result.Prices) { var row=byId[id]; SetPrice(row,price); repriced.Add(id); }
                    result = Calculate(data, request.Filter, ct);
                }
            // Rows priced in the final result are marked assigned; only those can set the voucher
            // lock flag.
            await Persist(t, data, fifo, repriced, assign, request.Filter.LockVouchers, result.Prices.Keys.ToHashSet(), ct);
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, ErpBusinessDomain.StockItem, ErpBusinessOperation.Card, 0, assign ? "Üretim Maliyetleri Ata" : "Üretim Maliyetlendirme Hazırla · Sarf FIFO", insert: false, ct, details: $"{request.Filter.From:dd.MM.yyyy}–{request.Filter.To:dd.MM.yyyy} · {fifo.Length} FIFO çıkışı · {repriced.Count} maliyet satırı · Web App");
            // Reloading inside the same transaction makes the returned version and report describe
            // the data as it will be committed.
            var saved = await Load(t, request.Filter, ct); var version = saved.Version; result = Calculate(saved, request.Filter, ct); await t.CommitAsync(ct);
            return new { version, report = result, scope = context.Scope, assigned = assign, fifoRows = fifo.Length, repricedRows = repriced.Count, localAccessDate = saved.Locked.FirstOrDefault(Department)?.GetValueOrDefault("Tarih") };
        }
        catch { await t.RollbackAsync(); throw; }
    }
    /// <summary>
    /// basePrice is per base unit and is scaled by the row's unit factor. Example: base 2.5,
    /// BrmCarpani 12, Miktar 4 gives BrmFiyati 30 and Net 120, and Brut and GenelTutar copy Net.
    /// </summary>
    private static void SetPrice(Dictionary<string, object?> row, decimal basePrice)
    {
        if (row.GetValueOrDefault("Miktar") is null) throw new CardRuleException("Maliyet satırının belge miktarı eksik; işlem geri alındı.", 409);
        // A zero factor is read as 1 only when the row has no unit name; otherwise zero or a
        // negative factor rejects the operation.
        var f = N(row, "BrmCarpani"); if (f == 0 && S(row, "Brm") == "") f = 1; if (f <= 0) throw new CardRuleException("Belge satırının birim çarpanı geçersiz; maliyet ataması yapılmadı.", 409);
        var p = basePrice * f; var qty = N(row, "Miktar"); row["BrmFiyati"] = p; row["Net"] = p * qty; row["Brut"] = row["Net"]; row["GenelTutar"] = row["Net"];
    }
    /// <summary>
    /// Builds one XML update per FIFO or repriced row, then checks ownership of every affected
    /// voucher and its rows before writing. Finally it rewrites the rows and recomputes the totals
    /// of each voucher that had a price change.
    /// </summary>
    private async Task Persist(SqlTransaction t, Data data, CostingFifoValue[] fifo, HashSet<int> repriced, bool assign, bool lockVouchers, HashSet<int> assignmentRows, CancellationToken ct)
    {
        var fifoIndex = fifo.ToDictionary(f => f.Id);
        // Values are written with the invariant culture so SQL can convert them. fifo, price and
        // net stay null when not changed, which omits the attribute.
        var updates = data.Movements.Where(m => fifoIndex.ContainsKey(I(m, "ID")) || repriced.Contains(I(m, "ID"))).Select(m => new { id = I(m, "ID"), type = I(m, "Turu"), voucher = I(m, "BelgeId"), fifo = fifoIndex.TryGetValue(I(m, "ID"), out var f) ? f.Price.ToString(CultureInfo.InvariantCulture) : null, price = repriced.Contains(I(m, "ID")) ? N(m, "BrmFiyati").ToString(CultureInfo.InvariantCulture) : null, net = repriced.Contains(I(m, "ID")) ? N(m, "Net").ToString(CultureInfo.InvariantCulture) : null, assigned = assign && assignmentRows.Contains(I(m, "ID")) }).ToArray();
        // Null XAttribute entries are skipped by XElement, so unchanged fields never appear.
        var xml = new XElement("updates", updates.Select(u => new XElement("u", new XAttribute("id", u.id), new XAttribute("type", u.type), new XAttribute("voucher", u.voucher), new XAttribute("assigned", u.assigned ? 1 : 0), u.fifo is null ? null : new XAttribute("fifo", u.fifo), u.price is null ? null : new XAttribute("price", u.price), u.net is null ? null : new XAttribute("net", u.net)))).ToString(SaveOptions.DisableFormatting);
        var byVoucher = data.Vouchers.ToDictionary(v => (I(v, "Id"), I(v, "Turu")));
        // Every repriced row's voucher must be loaded and within the user's departments.
        foreach (var u in updates.Where(u => u.price is not null)) if (!byVoucher.TryGetValue((u.voucher, u.type), out var voucher) || !Department(voucher)) throw new CardRuleException("Sarf/fire satırının yetkili malzeme fişi bulunamadı; işlem geri alındı.", 409);
        // Reads every row on each repriced voucher, not only the updated ones.
        var ownership = await Rows(t, ReadUpdates + "SELECT d.ID,d.MalzemeId,d.BolumKodu,d.SirketKodu FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) JOIN dbo.MalzemeFisleri f ON f.Id=d.BelgeId AND f.Turu=d.Turu WHERE f.SirketKodu=@c AND EXISTS(SELECT 1 FROM #CostUpdates u WHERE u.voucher=f.Id AND u.type=f.Turu AND u.price IS NOT NULL)", ct, ("@c", context.Company), ("@updates", xml));
        // Every row on those vouchers must be this company's, in department, and of an in-scope
        // material, because the voucher totals below cover all of them.
        var materialsById = data.Materials.ToDictionary(m => I(m, "MalzemeId")); foreach (var r in ownership) if (S(r, "SirketKodu") != context.Company || !Department(r) || !materialsById.TryGetValue(I(r, "MalzemeId"), out var m) || !Allowed(m)) throw new ErpAccessDeniedException();
        // Rows are matched on ID, Turu and BelgeId (nulls as 0). Voucher totals sum Net over all
        // rows. For an assigned Turu 25 voucher they add YansiyanDisTicaretMasraflari, subtract
        // YansiyanFiyatFarkiHizmetBedeliGelirleri and skip rows with direction 0. The lock flag
        // changes only on assigned vouchers.
        await Rows(t, ReadUpdates + "UPDATE d SET FifoMaliyeti=COALESCE(u.fifo,d.FifoMaliyeti),BrmFiyati=COALESCE(u.price,d.BrmFiyati),Net=COALESCE(u.net,d.Net),Brut=COALESCE(u.net,d.Brut),GenelTutar=COALESCE(u.net,d.GenelTutar) FROM dbo.BelgeDetaylari d JOIN #CostUpdates u ON u.id=d.ID AND u.type=ISNULL(d.Turu,0) AND u.voucher=ISNULL(d.BelgeId,0) WHERE d.SirketKodu=@c; WITH targets AS(SELECT voucher,type,MAX(CONVERT(int,assigned)) assigned FROM #CostUpdates WHERE price IS NOT NULL GROUP BY voucher,type),totals AS(SELECT f.Id,f.Turu,u.assigned,SUM(COALESCE(d.Net,0)+CASE WHEN u.assigned=1 AND f.Turu=25 THEN COALESCE(d.YansiyanDisTicaretMasraflari,0)-COALESCE(d.YansiyanFiyatFarkiHizmetBedeliGelirleri,0) ELSE 0 END) Amount FROM dbo.MalzemeFisleri f JOIN targets u ON u.voucher=f.Id AND u.type=f.Turu JOIN dbo.BelgeDetaylari d ON d.BelgeId=f.Id AND d.Turu=f.Turu WHERE f.SirketKodu=@c AND (u.assigned=0 OR f.Turu<>25 OR ISNULL(d.GirisCikisKodu,0)<>0) GROUP BY f.Id,f.Turu,u.assigned) UPDATE f SET Net=x.Amount,Brut=x.Amount,GenelToplam=x.Amount,Tutar=x.Amount,DuzeltenKullaniciId=@user,DuzeltenKullaniciAdiSoyadi=@name,DuzeltmeZamani=@now,MaliyetHesaplandıKapandi=CASE WHEN x.assigned=1 THEN @lock ELSE f.MaliyetHesaplandıKapandi END FROM dbo.MalzemeFisleri f JOIN totals x ON x.Id=f.Id AND x.Turu=f.Turu WHERE f.SirketKodu=@c; DROP TABLE #CostUpdates; SELECT 1 Done", ct, ("@c", context.Company), ("@updates", xml), ("@lock", lockVouchers), ("@user", context.UserId), ("@name", WebAppAudit.UserLabel(context.Name)), ("@now", DateTime.Now));
    }
}
