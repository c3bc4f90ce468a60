/*
 * Loads, lists, previews, saves and deletes free production documents for the single company and
 * scope held in the injected context, together with their detail lines, the vouchers and movement
 * rows generated from them, lot movements and attached files. Most entry points open their own
 * transaction on the shared connection: repeatable read for reads, serializable for Save and
 * Delete. Read gathers a Snapshot and checks company, department and material access on every row
 * it touches. Save merges client input into the stored record, prices each line, and either rolls
 * back with a preview and calculation version or rewrites header, lines, vouchers, files and a log
 * entry. Save and Delete expect the Snapshot version that Open returned.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// All methods share one connection and apply the same command timeout. Methods that call
/// BeginTransactionAsync need that connection open and free of any other transaction.
/// </summary>
internal sealed class FreeProductionStore(SqlConnection connection, ProductionDocumentContext context, int timeout)
{
    private SqlConnection connection = connection;
    private ProductionDocumentContext context = context;
    private int timeout = timeout;
    /// <summary>
    /// Exposes the context scope so a client can send it back. Scope() rejects a write carrying a
    /// different value with a 409.
    /// </summary>
    internal string ScopeKey => context.Scope;
    /// <summary>
    /// Reads a column as a decimal using the invariant culture. A missing key or a null value
    /// becomes 0, so a row without Miktar reads as 0m.
    /// </summary>
    private static decimal N(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Same as N, but converts to int. A missing key or null gives 0, which callers treat as "no
    /// reference" (for example LotId 0).
    /// </summary>
    private static int I(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads a column as text. A missing key or null gives an empty string rather than null.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Row-reading helper bound to this connection and timeout. Options and Numbers pass a null
    /// transaction and so read outside any transaction.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object Value)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, args);
    /// <summary>
    /// Runs a parameterised non-query inside the transaction. Null argument values are sent as
    /// DBNull.Value.
    /// </summary>
    private async Task Exec(SqlTransaction t, string sql, CancellationToken ct, params (string Name, object Value)[] args) { using var q = new SqlCommand(sql, connection, t) { CommandTimeout = timeout }; foreach (var (c, d) in args) q.Parameters.AddWithValue(c, d ?? DBNull.Value); await q.ExecuteNonQueryAsync(ct); }
    /// <summary>
    /// Reads the table's schema and validates the values against it, treating id 0 as an insert. It
    /// then writes the row, and callers use the int result as the record id, for example the new
    /// UretimId.
    /// </summary>
    private async Task<int> Write(SqlTransaction t, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct) { var schema = await SqlRecordSchema.Read(connection, t, table, timeout, ct); SqlRecordSchema.Validate(schema, values, id == 0); return await SqlRecordWriter.Write(connection, t, table, key, id, values, timeout, ct); }
    /// <summary>
    /// A department passes when access is unrestricted, when the code is blank, or when the code is
    /// in the user's department list. Rows without a department code are therefore visible to every
    /// user.
    /// </summary>
    private bool Department(string d) => context.Access.Unrestricted || d == "" || context.Access.Departments.Contains(d);
    /// <summary>
    /// Guards writes against a client screen opened under a different user or company scope, which
    /// surfaces as a 409 conflict.
    /// </summary>
    private void Scope(string scope) { if (scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409); }
    /// <summary>
    /// Loads a material of the current company under HOLDLOCK, so it stays locked until the
    /// caller's transaction ends. A missing row and an out-of-scope row both raise
    /// ErpAccessDeniedException, so callers cannot tell the two apart.
    /// </summary>
    private async Task<Dictionary<string, object?>> Material(int id, SqlTransaction t, CancellationToken ct) { var r = (await Rows(t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@c", ct, ("@id", id), ("@c", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException(); if (!MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments, S(r, "YetkiKodu"), S(r, "BolumKodu"))) throw new ErpAccessDeniedException(); return r; }
    /// <summary>
    /// Same lookup and access rule as Material, for any company-scoped table. The table and key
    /// names are spliced into the SQL text, and every call in this class passes literal names.
    /// </summary>
    private async Task<Dictionary<string, object?>> Reference(string table, string key, int id, SqlTransaction t, CancellationToken ct) { var r = (await Rows(t, $"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@c", ct, ("@id", id), ("@c", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException(); if (!MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments, S(r, "YetkiKodu"), S(r, "BolumKodu"))) throw new ErpAccessDeniedException(); return r; }
    private async Task<Snapshot> Read(int id, SqlTransaction t, CancellationToken ct)
    {
        // The header's kind goes to FreeProductions.Title with the result discarded. The header's
        // product must also pass the material access check, or the whole read is denied.
        var header = await Reference("SerbestUretimler", "UretimId", id, t, ct); FreeProductions.Title(I(header, "Turu")); await Material(I(header, "MalzemeId"), t, ct);
        // UPDLOCK with HOLDLOCK keeps lines, vouchers and movements locked for the rest of the
        // transaction. A later RemoveVouchers or delete in the same Save or Delete then works on
        // exactly the rows that were versioned.
        var lines = await Rows(t, "SELECT * FROM dbo.SerbestUretimDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SUretimId=@id ORDER BY Id", ct, ("@id", id));
        // Only vouchers whose Turu is 25, 26 or 27 and that point back to this document through
        // SerbestUretimId are part of the snapshot.
        var vouchers = await Rows(t, "SELECT * FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SerbestUretimId=@id AND Turu IN(25,26,27) ORDER BY Id", ct, ("@id", id));
        // Movements are joined to their voucher on both Id and Turu, so a detail row with the same
        // BelgeId under a different Turu is excluded.
        var movements = await Rows(t, "SELECT d.* FROM dbo.BelgeDetaylari d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.MalzemeFisleri f WITH(HOLDLOCK) ON f.Id=d.BelgeId AND f.Turu=d.Turu WHERE f.SerbestUretimId=@id AND f.Turu IN(25,26,27) ORDER BY d.ID", ct, ("@id", id));
        // Any line, voucher or movement from another company or a disallowed department, or naming
        // an inaccessible material, denies the whole document. Partial documents are never
        // returned.
        foreach (var row in lines.Concat(vouchers).Concat(movements))
        {
            if (S(row, "SirketKodu") != context.Company || !Department(S(row, "BolumKodu"))) throw new ErpAccessDeniedException();
            if (row.ContainsKey("MalzemeId")) await Material(I(row, "MalzemeId"), t, ct);
        }
        // Files are read as a SHA-256 hash of the content instead of the bytes. The snapshot
        // version still changes when an attachment body changes, without loading large blobs.
        var files = await Rows(t, "SELECT Id,DosyaAdi,Aciklama,DosyaTuru,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) ContentHash FROM dbo.SerbestUretimDokuman WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id ORDER BY Id", ct, ("@id", id));
        // Lot movement rows are the ones referenced by this document's movements through
        // LotHareketId. RemoveVouchers later needs them to find and rewrite those rows.
        var lots = await Rows(t, "SELECT l.* FROM dbo.TBL_DEPO_LOTHAREKET l WITH(UPDLOCK,HOLDLOCK) WHERE l.ID IN(SELECT d.LotHareketId FROM dbo.BelgeDetaylari d JOIN dbo.MalzemeFisleri f ON f.Id=d.BelgeId AND f.Turu=d.Turu WHERE f.SerbestUretimId=@id AND f.Turu IN(25,26,27)) ORDER BY l.ID", ct, ("@id", id));
        // The six lists form the Snapshot, whose Version hashes all of them. A change to any
        // single row therefore produces a different version.
        return new(header, lines, vouchers, movements, files, lots);
    }
    internal async Task<object> List(CancellationToken ct)
    {
        // A repeatable-read transaction gives the list and its per-row material checks one
        // consistent view. Nothing is written.
        using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var t = (SqlTransaction)transaction;
        var rows = await Rows(t, "SELECT s.*,m.Adi MakineAdi FROM dbo.SerbestUretimler s LEFT JOIN dbo.Makineler m ON m.Id=s.MakineId AND m.SirketKodu=s.SirketKodu WHERE s.SirketKodu=@c ORDER BY s.UretimId", ct, ("@c", context.Company));
        var result = new List<object>();
        // Rows are dropped first by department and then by material access. A row whose product is
        // denied is skipped rather than failing the whole list.
        foreach (var r in rows.Where(r => Department(S(r, "BolumKodu"))))
        {
            // The denial exception from Material is caught only here, where a hidden product
            // should hide the row rather than abort the list.
            Dictionary<string, object?> mat; try { mat = await Material(I(r, "MalzemeId"), t, ct); } catch (ErpAccessDeniedException) { continue; }
            // Adds display fields. TuruYazi gets a title only for kinds 10 and 11 and stays empty
            // otherwise, and id mirrors UretimId for the grid.
            r["MKodu"] = S(mat, "Kodu"); r["MAdi"] = S(mat, "Adi"); r["DurumKodu"] = I(r, "Durumu"); r["DurumuYazi"] = ProductionDocuments.Status(I(r, "Durumu")); r["TuruYazi"] = I(r, "Turu") is 10 or 11 ? FreeProductions.Title(I(r, "Turu")) : ""; r["id"] = I(r, "UretimId"); result.Add(r);
        }
        await transaction.CommitAsync(ct); return result;
    }
    internal async Task<object> Options(CancellationToken ct)
    {
        // Returns permission flags for the client. The colors flag is true only when the policy
        // value is exactly boolean true.
        var canPrices = context.CanPrices; var admin = context.Admin;
        var colors = context.Policy.GetValueOrDefault("ProductionColorRows") is true;
        var header = FreeProductions.Header; var lines = FreeProductions.Lines;
        // Departments and machines are filtered through Department, while warehouses are returned
        // for the whole company.
        var departments = (await Rows(null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@c ORDER BY BolumKodu", ct, ("@c", context.Company))).Where(r => Department(S(r, "code")));
        var warehouses = await Rows(null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu", ct, ("@c", context.Company));
        var machines = (await Rows(null, "SELECT * FROM dbo.Makineler WHERE SirketKodu=@c ORDER BY Kodu", ct, ("@c", context.Company))).Where(r => Department(S(r, "BolumKodu"))).Select(r => new { id = I(r, "Id"), code = S(r, "Kodu"), name = S(r, "Adi") });
        // Staff names come from existing documents of the company, one row per document after the
        // department filter, with no deduplication.
        var usersRows = await Rows(null, "SELECT BolumKodu,UretimiYapanSorumlu,UretimiYapanYardimci1,UretimiYapanYardimci2 FROM dbo.SerbestUretimler WHERE SirketKodu=@c", ct, ("@c", context.Company));
        var users = usersRows.Where(r => Department(S(r, "BolumKodu")));
        return new { canPrices, admin, colors, header, lines, departments, warehouses, machines, users };
    }
    internal async Task<object> Open(int id, int kind, bool inspect, CancellationToken ct)
    {
        // The requested kind is passed to Title before any database work. For an existing
        // document, the returned kind is taken from the stored header instead.
        FreeProductions.Title(kind);
        using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var t = (SqlTransaction)transaction;
        // An id of 0 or less opens a blank document. For this case no snapshot, version or files
        // exist.
        Snapshot? s = id > 0 ? await Read(id, t, ct) : null;
        // A new document starts with today's date, zero quantity and a unit factor of 1. An
        // existing header is copied so the Snapshot lists stay unchanged.
        var h = s is null ? new() { { "No", "" }, { "Tarih", DateTime.Now }, { "BolumKodu", "" }, { "IsEmriId", 0 }, { "Miktar", 0m }, { "Brm", "" }, { "BrmSira", 1 }, { "BrmCarpani", 1m }, { "Aciklama", "" } } : new Dictionary<string, object?>(s.Header);
        var lines = s is null ? [] : s.Lines.Select(r => new Dictionary<string, object?>(r)).ToList();
        // Records movement IDs already paired with a line, so two identical lines pair with two
        // different movements instead of both taking the first.
        var usedMoves = new HashSet<int>();
        foreach (var l in lines)
        {
            var material = await Material(I(l, "MalzemeId"), t, ct);
            l["Kodu"] = S(material, "Kodu"); l["Adi"] = S(material, "Adi"); l["units"] = InvoiceUnits.Read(material);
            // Pairs the line with the first unused movement, in ID order, that has the same
            // material, quantity and unit name and the same lot unless the line has none. Example:
            // two lines of material 7, each 5 KG, pair with movements 101 and 102 respectively.
            var move = s!.Movements.FirstOrDefault(r => !usedMoves.Contains(I(r, "ID")) && I(r, "MalzemeId") == I(l, "MalzemeId") && (I(l, "LotId") == 0 || I(r, "LotId") == I(l, "LotId")) && N(r, "Miktar") == N(l, "Miktar") && S(r, "Brm") == S(l, "Brm"));
            if (move is not null)
            {
                usedMoves.Add(I(move, "ID"));
                // A line stored without a lot takes the lot recorded on its paired movement, so
                // the client sees the lot that was actually consumed.
                if (I(l, "LotId") == 0) l["LotId"] = I(move, "LotId");
            }
            if (I(l, "LotId") > 0)
            {
                // Lot loads enforce raw-material type and material access. LotStogu is the signed
                // balance from LotStock.
                var lot = await Lot(I(l, "LotId"), t, ct);
                l["LotNo"] = S(lot, "LOTNO");
                l["LotStogu"] = await LotStock(I(lot, "ID"), t, ct);
            }
            // Unit price and amount come from the paired movement's BrmFiyati and Net only for
            // users who may see prices. An unpaired line shows 0.
            if (context.CanPrices)
            {
                l["BrmFiyati"] = move?.GetValueOrDefault("BrmFiyati") ?? 0m;
                l["Tutar"] = move?.GetValueOrDefault("Net") ?? 0m;
            }
        }
        // The product and work order are resolved only for positive ids, so a blank document
        // returns no units and an empty order number.
        var product = I(h, "MalzemeId") <= 0 ? null : await Material(I(h, "MalzemeId"), t, ct);
        var order = I(h, "IsEmriId") <= 0 ? null : await Reference("UretimIsEmirleri", "IsEmriId", I(h, "IsEmriId"), t, ct);
        await transaction.CommitAsync(ct);
        // version is null for a new document. Save and Delete compare the value sent back with a
        // freshly computed Snapshot version.
        return new { id, kind = s is null ? kind : I(h, "Turu"), version = s?.Version, header = h, lines, files = s?.Files ?? [], units = product is null ? [] : InvoiceUnits.Read(product), order = order is null ? "" : S(order, "No"), inspect };
    }
    internal async Task<object> Numbers(int kind, string department, CancellationToken ct)
    { FreeProductions.Title(kind); if (!Department(department)) throw new ErpAccessDeniedException(); return new { numbers = await ErpNumbering.Read(connection, null, new(context.Company, context.UserId, department, ErpNumberDataType.FreeProduction, kind), ct) }; }
    internal async Task<object> File(int id, int file, CancellationToken ct)
    {
        // Reading the full snapshot applies every document-level access check before any
        // attachment is served.
        using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct); var t = (SqlTransaction)transaction; var snapshot = await Read(id, t, ct);
        // The file id must belong to this document's snapshot. Any other id is reported as access
        // denied.
        if (!snapshot.Files.Any(r => I(r, "Id") == file)) throw new ErpAccessDeniedException();
        var store = new ErpCardAttachments(connection, t, timeout, new("", "SerbestUretimDokuman", "BelgeId", false, false, "resim"));
        var data = await store.Read(id, file, false, ct); await transaction.CommitAsync(ct);
        // Returns the bytes as a generic binary download under the stored file name, with range
        // requests enabled.
        return Results.File(data.Bytes, "application/octet-stream", data.Name, true);
    }
    internal async Task<object> Save(FreeProductionWrite input, bool save, CancellationToken ct)
    {
        // The scope check comes first, so a screen from another session fails with 409 before any
        // input is examined.
        Scope(input.Scope); FreeProductions.Title(input.Kind);
        // Rejects malformed input before a transaction opens. Checks cover a negative id, missing
        // header or lines, more than 10000 lines, null or negative-id lines, and number or cost
        // modes outside the allowed values.
        if (input.Id < 0 || input.Header is null || input.Lines is null || input.Lines.Length > 10000 || input.Lines.Any(r => r is null || r.Values is null || r.Id < 0) || input.NumberMode is not ("manual" or "standard" or "dynamic") || input.CostMode is not ("company" or "fifo" or "last-entry")) throw new ArgumentException("Serbest üretim girdilerini kontrol edin.");
        // Serializable isolation, together with the lock hints in Read, keeps the previewed and
        // saved state consistent within this call.
        using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        // An existing document is read under locks. Its Version and stored kind must both match
        // what the client opened, otherwise the save fails with 409.
        var before = input.Id <= 0 ? null : await Read(input.Id, t, ct);
        if (before is not null && (before.Version != input.Version || I(before.Header, "Turu") != input.Kind)) throw new CardRuleException("Serbest üretim veya bağlı kayıtlar değişmiş. Yeniden açın.", 409);
        var h = before is null ? [] : new Dictionary<string, object?>(before.Header);
        // Client header fields are parsed against the FreeProductions.Header definitions and laid
        // over the stored header. Fields missing from the input keep their stored values.
        foreach (var p in ProductionDefinitions.Parse(FreeProductions.Header, input.Header)) h[p.Key] = p.Value;
        var department = S(h, "BolumKodu"); if (!Department(department)) throw new ErpAccessDeniedException();
        // The chosen department must exist exactly once for this company, in addition to being
        // visible to the user.
        if ((await Rows(t, "SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@c AND BolumKodu=@d", ct, ("@c", context.Company), ("@d", department))).Count != 1) throw new ArgumentException("Şb / Bölüm seçin.");
        // The work order determines the recipe and the produced material, and each link passes its
        // own access check.
        var (order, recipe, product) = await Order(I(h, "IsEmriId"), t, ct);
        var warehouse = await Reference("MalzemeAmbarlari", "ID", I(recipe, "AmbarId"), t, ct);
        // Tarih must parse to a DateTime. The same date is used for pricing, voucher dates and
        // start and end dates.
        if (h.GetValueOrDefault("Tarih") is not DateTime date) throw new ArgumentException("Tarih seçin."); var fulfilledOn = date;
        InvoiceUnit unit;
        // Kind 11 takes its unit from the work order with quantity 0. Other kinds require an
        // accessible machine and use the header's unit and quantity. In both cases a zero sequence
        // becomes 1 and a non-positive factor is passed as null.
        if (input.Kind == 11) unit = InvoiceUnits.Resolve(product, new(0, I(product, "MalzemeId"), S(order, "Brm"), 0, 0, 0, [], "", I(order, "BrmSira") == 0 ? 1 : I(order, "BrmSira"), N(order, "BrmCarpani") > 0 ? N(order, "BrmCarpani") : null));
        else { await Reference("Makineler", "Id", I(h, "MakineId"), t, ct); unit = InvoiceUnits.Resolve(product, new(0, I(product, "MalzemeId"), S(h, "Brm"), N(h, "Miktar"), 0, 0, [], "", I(h, "BrmSira") == 0 ? 1 : I(h, "BrmSira"), N(h, "BrmCarpani") > 0 ? N(h, "BrmCarpani") : null)); }
        var lines = new List<Planned>(); var seen = new HashSet<int>(); var response = new List<Dictionary<string, object?>>();
        // The shared context policy is used as-is only for "company". Other modes work on a copy,
        // so the override never leaks into context.Policy.
        Dictionary<string, object?> policy = input.CostMode == "company" ? context.Policy : new(context.Policy) { { "FreeCostMode", input.CostMode } };
        // The override maps "fifo" to 0 and "last-entry" to 1 in UretimMaliyetYontemi.
        if (input.CostMode != "company") policy["UretimMaliyetYontemi"] = input.CostMode == "fifo" ? 0 : 1;
        var stock = new ProductionStockReader(connection, context.Company, context.Access, policy, timeout, true);
        // Old vouchers are removed before pricing, so stock and price reads in this transaction no
        // longer see this document's own movements. A preview undoes the removal by rolling back.
        if (before is not null) await RemoveVouchers(t, before, ct);
        // Kind 10 documents accept no consumption lines.
        if (input.Kind == 10 && input.Lines.Length > 0) throw new ArgumentException("Üretimden giriş fişi sarf kalemi içermez.");
        foreach (var incoming in input.Lines)
        {
            // Positive line ids must be unique. Id 0 marks a new line and may repeat.
            if (incoming.Id > 0 && !seen.Add(incoming.Id)) throw new ArgumentException("Satır kimliği yinelenmiş.");
            // A positive id must match a stored line of this document, otherwise access is denied.
            // On a new document any positive id is therefore rejected.
            var raw = incoming.Id is <= 0 ? null : before?.Lines.SingleOrDefault(r => I(r, "Id") == incoming.Id) ?? throw new ErpAccessDeniedException();
            var l = raw is null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(raw);
            foreach (var p in ProductionDefinitions.Parse(FreeProductions.Lines, incoming.Values)) l[p.Key] = p.Value;
            var material = await Material(I(l, "MalzemeId"), t, ct);
            // Only newly added lines must use an active material of Turu 0, 1, 2, 3, 4, 6 or 9.
            // Existing lines keep their material even if it has since changed.
            if (raw is null && (material.GetValueOrDefault("Aktif") is not true || I(material, "Turu") is not (0 or 1 or 2 or 3 or 4 or 6 or 9))) throw new ArgumentException("Etkin malzeme seçin.");
            var unitLine = InvoiceUnits.Resolve(material, new(0, I(material, "MalzemeId"), S(l, "Brm"), N(l, "Miktar"), 0, 0, [], "", I(l, "BrmSira") == 0 ? 1 : I(l, "BrmSira"), N(l, "BrmCarpani") > 0 ? N(l, "BrmCarpani") : null));
            Dictionary<string, object?>? warehouseItem = null, lot = null;
            // A warehouse is required only when saving. A preview without one still prices the
            // line and falls back to the recipe warehouse.
            if (I(l, "AmbarId") > 0) warehouseItem = await Reference("MalzemeAmbarlari", "ID", I(l, "AmbarId"), t, ct);
            else if (save) throw new ArgumentException($"{S(material, "Adi")} için ambar seçin.");
            if (I(l, "LotId") > 0)
            {
                lot = await Lot(I(l, "LotId"), t, ct);
                // A chosen lot must belong to the line's material.
                if (I(lot, "MalzemeID") != I(material, "MalzemeId")) throw new ArgumentException("Lot ve malzeme uyuşmuyor.");
            }
            else if (save && material.GetValueOrDefault("LotTakibi") is true) throw new ArgumentException($"{S(material, "Adi")} için lot seçin.");
            // The price is per base unit. The unit price is price × factor: with factor 12 and
            // price 2, BrmFiyati is 24, and Miktar 3 gives Tutar 72.
            var price = await stock.ProductionPrice(t, material, warehouseItem is null ? "" : S(warehouseItem, "AmbarKodu"), fulfilledOn, department, ct, input.CostMode == "fifo");
            // Server-owned line values overwrite client input. AnaMiktari is Miktar × factor, Turu
            // is forced to 11, and the waste fields are zeroed.
            l["Brm"] = unitLine.Name; l["BrmSira"] = unitLine.Sequence; l["BrmCarpani"] = unitLine.Factor; l["AnaMiktari"] = N(l, "Miktar") * unitLine.Factor; l["SirketKodu"] = context.Company; l["BolumKodu"] = department; l["Turu"] = 11; l["FireMiktar"] = 0m; l["FireOran"] = 0m; l["Oran"] = 0m;
            // The response row is a separate copy with display fields, so Kodu, Adi and units
            // never reach the stored line values.
            var row = new Dictionary<string, object?>(l) { { "Kodu", S(material, "Kodu") }, { "Adi", S(material, "Adi") }, { "units", InvoiceUnits.Read(material) } };
            // Prices are exposed in the response only to users who may see them, even though every
            // line is priced.
            if (context.CanPrices) { row["BrmFiyati"] = price * unitLine.Factor; row["Tutar"] = N(l, "Miktar") * price * unitLine.Factor; }
            if (lot is not null) { row["LotNo"] = S(lot, "LOTNO"); row["LotStogu"] = await LotStock(I(lot, "ID"), t, ct); }
            // Planned keeps the resolved line, unit, warehouse, lot and base-unit price for the
            // total, the lot checks and SaveVouchers.
            response.Add(row); lines.Add(new(l, material, unitLine, warehouseItem ?? warehouse, lot, price));
        }
        // The total is Σ Miktar × factor × base price. Example: 3 × 12 × 2 plus 1 × 1 × 5 gives
        // 77.
        var total = lines.Sum(l => N(l.Values, "Miktar") * l.Unit.Factor * l.Price);
        // The calculation version hashes the cost mode, each line's values, price and lot, and the
        // total. Any change in stock-driven prices or lot data alters it.
        var calculationVersion = SectoralDefinitionStore.Version(new { Mode = input.CostMode, Lines = lines.Select(l => new { l.Values, l.Price, l.Lot }), Total = total });
        // A preview rolls back everything, including the removed vouchers. It returns the total
        // only to users who may see prices.
        if (!save) { await t.RollbackAsync(ct); return new { lines = response, total = context.CanPrices ? (decimal?)total : null, calculationVersion }; }
        // A save must send the version from its latest preview. If prices or lot data changed
        // since then, the client must recalculate.
        if (input.CalculationVersion != calculationVersion) throw new CardRuleException("Maliyet veya stok bilgileri değişti. Yeniden hesaplayın.", 409);
        // Lines with zero quantity are ignored. The others are grouped per lot, and their base
        // quantities are summed and compared with the current lot balance. Example: lines of 4 and
        // 3 against a balance of 6 fail with 409.
        foreach (var lotGroup in lines.Where(l => l.Lot is not null && N(l.Values, "Miktar") != 0).GroupBy(l => I(l.Lot!, "ID")))
        {
            var available = await LotStock(lotGroup.Key, t, ct); if (lotGroup.Sum(l => N(l.Values, "AnaMiktari")) > available) throw new CardRuleException("Lot stoğu yetersiz: " + S(lotGroup.First().Lot!, "LOTNO"), 409);
        }
        var number = S(h, "No");
        // The number must be unique per company and kind, excluding this document. UPDLOCK with
        // HOLDLOCK keeps a concurrent save from inserting the same number.
        if ((await Rows(t, "SELECT UretimId FROM dbo.SerbestUretimler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND Turu=@kind AND No=@no AND UretimId<>@id", ct, ("@c", context.Company), ("@kind", input.Kind), ("@no", number), ("@id", input.Id))).Count > 0) throw new CardRuleException("Bu numaralı serbest üretim zaten var.", 409);
        // Server-derived header fields overwrite client values. The status is set to 2, and the
        // start and end dates both equal the chosen date.
        h["Turu"] = input.Kind; h["SirketKodu"] = context.Company; h["Durumu"] = 2; h["Ozelkod"] = ""; h["ReceteId"] = I(recipe, "ReceteId"); h["MalzemeId"] = I(product, "MalzemeId"); h["AmbarId"] = I(warehouse, "ID"); h["Brm"] = unit.Name; h["BrmSira"] = unit.Sequence; h["BrmCarpani"] = unit.Factor; h["BaslangicTarihi"] = fulfilledOn; h["BitisTarihi"] = fulfilledOn;
        // Only kind 10 stores a base quantity on the header, computed as Miktar × unit factor.
        if (input.Kind == 10) h["AnaMiktari"] = N(h, "Miktar") * unit.Factor;
        // Only defined header fields plus the listed server fields are written, so extra keys from
        // the stored row or input never reach the table.
        var header = h.Where(p => FreeProductions.Header.Any(f => f.Field == p.Key) || new[] { "Turu", "SirketKodu", "Durumu", "Ozelkod", "ReceteId", "MalzemeId", "AmbarId", "BaslangicTarihi", "BitisTarihi", "AnaMiktari" }.Contains(p.Key)).ToDictionary();
        // For kind 11, these fields are never taken from input: they are omitted on insert and
        // restored from the stored header on update.
        if (input.Kind == 11) foreach (var key in new[] { "Miktar", "MakineId", "UretimiYapanSorumlu", "UretimiYapanYardimci1", "UretimiYapanYardimci2" }) { if (before is null) header.Remove(key); else header[key] = before.Header.GetValueOrDefault(key); }
        // An id of 0 inserts and returns the new UretimId. Otherwise the existing row is updated.
        var uretimId = await Write(t, "SerbestUretimler", "UretimId", input.Id, header, ct);
        // The document number is consumed only after the header write succeeds, inside the same
        // transaction.
        await ErpNumbering.Consume(connection, t, new(context.Company, context.UserId, department, ErpNumberDataType.FreeProduction, input.Kind), input.NumberMode, input.NumberTemplateId, number, ct);
        // Stored lines are deleted and rewritten, so every save gives lines new Ids and the
        // document a new version.
        await Exec(t, "DELETE dbo.SerbestUretimDetaylari WHERE SUretimId=@id AND SirketKodu=@c", ct, ("@id", uretimId), ("@c", context.Company));
        // Only lines with a nonzero quantity are stored. Each line is whitelisted to its defined
        // fields plus the server fields and linked through SUretimId.
        foreach (var l in lines.Where(l => N(l.Values, "Miktar") != 0)) { var dr = l.Values.Where(p => FreeProductions.Lines.Any(f => f.Field == p.Key) || new[] { "AnaMiktari", "SirketKodu", "BolumKodu", "Turu", "FireMiktar", "FireOran", "Oran" }.Contains(p.Key)).ToDictionary(); dr["SUretimId"] = uretimId; await Write(t, "SerbestUretimDetaylari", "Id", 0, dr, ct); }
        // Vouchers are regenerated from the planned lines after the old ones were removed earlier
        // in this transaction.
        await SaveVouchers(t, uretimId, h, product, recipe, warehouse, unit, lines, total, ct);
        await SaveFiles(t, uretimId, before, input, ct);
        // The log action is "Ekle" for a new document and "Düzenle" for an update.
        await Log(t, uretimId, input.Id == 0 ? "Ekle" : "Düzenle", h, total, ct);
        await t.CommitAsync(ct);
        return new { id = uretimId };
    }
    private async Task Log(SqlTransaction t, int id, string action, Dictionary<string, object?> h, decimal total, CancellationToken ct)
    {
        // The product's code and name go into the log text. "Ekle" and "Sil" set the insert and
        // delete flags passed to ErpBusinessLog.Write.
        var m = await Material(I(h, "MalzemeId"), t, ct); await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 9, I(h, "Turu"), id, FreeProductions.Title(I(h, "Turu")) + " · " + action, action == "Ekle", ct, action == "Sil", null, ErpBusinessLog.Document(Convert.ToDateTime(h["Tarih"]), S(h, "No"), FreeProductions.Title(I(h, "Turu")), total, null, null, null, S(m, "Kodu") + " · " + S(m, "Adi") + " · " + S(h, "Aciklama"), "Tutar TRY"));
    }
    private async Task<(Dictionary<string, object?> Order, Dictionary<string, object?> Recipe, Dictionary<string, object?> Product)> Order(int id, SqlTransaction t, CancellationToken ct)
    {
        // Resolves work order, recipe and product in that order, each through an access-checked
        // lookup. Any missing or hidden link denies the whole chain.
        var order = await Reference("UretimIsEmirleri", "IsEmriId", id, t, ct); var recipe = await Reference("UretimReceteleri", "ReceteId", I(order, "ReceteId"), t, ct); var product = await Material(I(recipe, "MalzemeId"), t, ct); return (order, recipe, product);
    }
    private async Task<Dictionary<string, object?>> Lot(int id, SqlTransaction t, CancellationToken ct)
    { var lot = await LotStore.DocumentCard(connection, t, id, context.Company, timeout, ct) ?? throw new ErpAccessDeniedException(); if (I(lot, "TURU") != 2) throw new ArgumentException("Hammadde lotu seçin."); await Material(I(lot, "MalzemeID"), t, ct); return lot; }
    /// <summary>
    /// Lot balance is Σ ANAMIKTAR × TUR for rows dated up to now. Entries of +10 with TUR 1 and 4
    /// with TUR -1 give 6, and a lot with no rows gives 0.
    /// </summary>
    private async Task<decimal> LotStock(int id, SqlTransaction t, CancellationToken ct) => N((await Rows(t, "SELECT ISNULL(SUM(ANAMIKTAR*TUR),0) n FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE LOTURUNYERIID=@id AND TARIH<=@now", ct, ("@id", id), ("@now", DateTime.Now))).Single(), "n");
    internal async Task<object> Lookup(string kind, string search, int page, int order, CancellationToken ct, int pageSize = 100, string? sort = null, bool descending = false, string? filters = null)
    {
        // Rejects a negative page, a page size outside 1–100, or a search longer than 200
        // characters before any query runs.
        if (page < 0 || pageSize is < 1 or > 100 || search.Length > 200) throw new ArgumentException("Seçim filtresi geçersiz.");
        using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct); var t = (SqlTransaction)transaction;
        // Only "orders", "materials" and "lots" are accepted, and each picks its own FROM clause,
        // key, code and name expressions.
        var material = kind == "materials"; if (kind is not ("orders" or "materials" or "lots")) throw new ArgumentException("Seçim türü geçersiz.");
        var scope = new SqlFinancialReportScope(connection, t, context.Access, timeout, null);
        // Material access rules from SqlFinancialReportScope apply to every kind, since each query
        // joins Malzemeler as m.
        string c = await scope.Where("Malzemeler", "m", ct, false), from = material ? "dbo.Malzemeler m" : kind == "orders" ? "dbo.UretimIsEmirleri o JOIN dbo.UretimReceteleri r ON r.ReceteId=o.ReceteId AND r.SirketKodu=o.SirketKodu JOIN dbo.Malzemeler m ON m.MalzemeId=r.MalzemeId AND m.SirketKodu=o.SirketKodu" : "dbo.TBL_DEPO_LOTURUNYERI l JOIN dbo.Malzemeler m ON m.MalzemeId=l.MalzemeID";
        // Materials are limited to active rows of the allowed types. Orders also apply the order
        // and recipe scope rules. Lots must have TURU 2 and belong to the company or to no
        // company.
        string filter = "m.SirketKodu=@c AND (" + c + ")"; if (material) filter += " AND m.Aktif=1 AND m.Turu IN(0,1,2,3,4,6,9)"; else if (kind == "orders") { var orderScope = await scope.Where("UretimIsEmirleri", "o", ct, false); var recipeScope = await scope.Where("UretimReceteleri", "r", ct, false); filter += " AND o.SirketKodu=@c AND (" + orderScope + ") AND (" + recipeScope + ")"; } else filter += " AND l.TURU=2 AND (l.FIRMA=@c OR ISNULL(l.FIRMA,'')='')";
        string code = material ? "m.Kodu" : kind == "orders" ? "o.No" : "l.LOTNO", name = material ? "m.Adi" : kind == "orders" ? "ISNULL(o.Aciklama,'')+' '+ISNULL(m.Adi,'')" : "ISNULL(l.ACIKLAMA,'')+' '+ISNULL(m.Adi,'')", id = material ? "m.MalzemeId" : kind == "orders" ? "o.IsEmriId" : "l.ID";
        // An empty search matches everything. @pattern escapes [, % and _ so they match literally:
        // "a_b" becomes "%a[_]b%".
        filter += $" AND (@search='' OR {code} LIKE @pattern OR {name} LIKE @pattern)";
        (string Name, object Value)[] args = [("@c", context.Company), ("@company", context.Company), ("@codes", System.Text.Json.JsonSerializer.Serialize(context.Access.Codes)), ("@departments", System.Text.Json.JsonSerializer.Serialize(context.Access.Departments)), ("@types", System.Text.Json.JsonSerializer.Serialize(context.Access.HiddenTypes)), ("@search", search), ("@pattern", "%" + search.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%"), ("@skip", checked(page * 100))];
        // Materials return all their columns plus classification. Orders add the date and product,
        // and lots add the material id and name.
        var optional = material ? ",m.*," + MaterialLookupPresentation.Classification("m") : kind == "orders" ? ",o.Tarih date,m.Kodu productCode,m.Adi productName" : ",l.MalzemeID materialId,m.Adi productName";
        var projection = $"SELECT {id} id,{code} code,{name} name{optional} FROM {from} WHERE {filter}";
        // Only these aliases can be filtered or sorted on. Materials add Brm, Kategori,
        // AltKategori and Marka.
        var directions = new Dictionary<string, string> { { "code", "text" }, { "name", "text" } }; if (material) foreach (var key in new[] { "Brm", "Kategori", "AltKategori", "Marka" }) directions[key] = "text";
        using var filterCommand = new SqlCommand();
        var filterSql = GridSqlFilters.Build(filters, filterCommand, directions);
        // Filter aliases are renamed to the projected column names, for example [Brm] to [Brm1].
        foreach (var alias in directions.Keys) filterSql = filterSql.Replace("[" + alias + "]", "[" + Field(alias) + "]");
        sort ??= "code";
        // The sort key must be whitelisted because it is spliced into ORDER BY.
        if (!directions.ContainsKey(sort)) throw new ArgumentException("Seçim sıralaması geçersiz.");
        // Arguments are rebuilt with the grid filter parameters. @skip becomes page × pageSize,
        // and checked arithmetic throws on overflow.
        args = [.. args.Where(p => p.Name != "@skip"), .. filterCommand.Parameters.Cast<SqlParameter>().Select(p => (p.ParameterName, p.Value!)), ("@skip", checked(page * pageSize)), ("@size", pageSize)];
        // The count uses the same projection and filters as the page query, so total matches what
        // paging can reach.
        var total = I((await Rows(t, "SELECT COUNT_BIG(*) n FROM (" + projection + ") x WHERE " + filterSql, ct, args)).Single(), "n");
        // id is a tie-breaker after the chosen sort, which keeps paging stable when codes or names
        // repeat.
        var rows = await Rows(t, $"SELECT * FROM ({projection}) x WHERE {filterSql} ORDER BY [{Field(sort)}] {(descending ? "DESC" : "ASC")},id OFFSET @skip ROWS FETCH NEXT @size ROWS ONLY", ct, args);
        // Material rows get grid aliases and their unit list. Brm shows Brm1.
        foreach (var r in rows) if (material) { r["Brm"] = S(r, "Brm1"); r["Kategori"] = r.GetValueOrDefault("category"); r["AltKategori"] = r.GetValueOrDefault("subcategory"); r["Marka"] = r.GetValueOrDefault("brand"); r["units"] = InvoiceUnits.Read(r); }
        await transaction.CommitAsync(ct);
        // Example: page 1, size 100, total 250 gives more = 200 < 250, which is true.
        return new { rows, total, more = (page + 1) * pageSize < total };
    }
    internal async Task<object> Source(string kind, int id, int order, CancellationToken ct)
    {
        using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct); var t = (SqlTransaction)transaction;
        // An order source returns the header values a client needs to adopt it. A zero unit
        // sequence becomes 1 and a zero factor becomes 1.
        if (kind == "order") { var (o, r, m) = await Order(id, t, ct); await transaction.CommitAsync(ct); return new { values = new Dictionary<string, object?> { { "IsEmriId", id }, { "ReceteId", I(r, "ReceteId") }, { "MalzemeId", I(m, "MalzemeId") }, { "AmbarId", I(r, "AmbarId") }, { "Brm", S(o, "Brm") }, { "BrmSira", I(o, "BrmSira") == 0 ? 1 : I(o, "BrmSira") }, { "BrmCarpani", N(o, "BrmCarpani") == 0 ? 1 : N(o, "BrmCarpani") } }, units = InvoiceUnits.Read(m), description = S(o, "No") + " · " + S(m, "Adi") }; }
        if (kind is not ("material" or "lot")) throw new ArgumentException("Kaynak türü geçersiz.");
        // The owning order must resolve even for material and lot sources, since its recipe
        // supplies the default warehouse.
        var owner = await Order(order, t, ct); var lot = kind == "lot" ? await Lot(id, t, ct) : null;
        var material = await Material(lot is null ? id : I(lot, "MalzemeID"), t, ct);
        // Lot sources also require the lot's material to be active and of an allowed type.
        if (material.GetValueOrDefault("Aktif") is not true || I(material, "Turu") is not (0 or 1 or 2 or 3 or 4 or 6 or 9)) throw new ArgumentException("Etkin malzeme seçin.");
        // The first recipe line for this material, in ID order, supplies the default warehouse. If
        // there is none, AmbarId is 0.
        var recipeLine = (await Rows(t, "SELECT TOP(1) AmbarId FROM dbo.UretimReceteDetaylari WITH(HOLDLOCK) WHERE ReceteId=@r AND MalzemeId=@m ORDER BY ID", ct, ("@r", I(owner.Recipe, "ReceteId")), ("@m", I(material, "MalzemeId")))).FirstOrDefault();
        // New rows start with zero quantity, the material's first unit and factor 1.
        var row = new Dictionary<string, object?> { { "Id", 0 }, { "MalzemeId", I(material, "MalzemeId") }, { "Kodu", S(material, "Kodu") }, { "Adi", S(material, "Adi") }, { "Miktar", 0m }, { "Brm", S(material, "Brm1") }, { "BrmSira", 1 }, { "BrmCarpani", 1m }, { "LotId", lot is null ? 0 : I(lot, "ID") }, { "LotNo", lot is null ? "" : S(lot, "LOTNO") }, { "LotStogu", lot is null ? 0m : await LotStock(I(lot, "ID"), t, ct) }, { "AmbarId", recipeLine is null ? 0 : I(recipeLine, "AmbarId") }, { "Aciklama", "" }, { "units", InvoiceUnits.Read(material) } };
        await transaction.CommitAsync(ct); return new { row };
    }
    private async Task SaveVouchers(SqlTransaction t, int id, Dictionary<string, object?> h, Dictionary<string, object?> product, Dictionary<string, object?> recipe, Dictionary<string, object?> warehouse, InvoiceUnit unit, List<Planned> lines, decimal total, CancellationToken ct)
    {
        // The voucher number is "Uretim" followed by the document number. Its type comes from
        // FreeProductions.Voucher for the kind.
        var kind = I(h, "Turu"); var type = FreeProductions.Voucher(kind); var number = "Uretim" + S(h, "No");
        // One voucher header is written per save. Kind 10 records an amount of 0, other kinds
        // record the line total.
        var voucher = await Write(t, "MalzemeFisleri", "Id", 0, new() { { "No", number }, { "SirketKodu", context.Company }, { "BolumKodu", S(h, "BolumKodu") }, { "AmbarId", I(warehouse, "ID") }, { "Tarih", h["Tarih"] }, { "Turu", type }, { "Durumu", 0 }, { "SerbestUretimId", id }, { "Tutar", kind == 10 ? 0m : total }, { "Aciklama", S(h, "No") + " Nolu Üretimden Oluşan " + (kind == 10 ? "Üretimden Giriş Fişi" : "Sarf Fişi") }, { "EkleyenKullaniciId", context.UserId }, { "EkleyenKullaniciAdiSoyadi", context.Name + " · Web App" }, { "EklemeZamani", DateTime.Now } }, ct);
        // Writes one movement row under the voucher and, for a lot, a lot movement linked back to
        // that row.
        async Task Movement(Dictionary<string, object?> material, decimal quantity, InvoiceUnit u, Dictionary<string, object?> w, decimal price, string description, Dictionary<string, object?>? lot)
        {
            // The base quantity is quantity × factor. Gross, net and grand total all equal
            // quantity × price, and the in/out code is 1 for kind 10 and -1 otherwise.
            var d = new Dictionary<string, object?> { { "BelgeId", voucher }, { "Turu", type }, { "SirketKodu", context.Company }, { "BolumKodu", S(h, "BolumKodu") }, { "MalzemeId", I(material, "MalzemeId") }, { "AmbarKodu", S(w, "AmbarKodu") }, { "Tarih", h["Tarih"] }, { "No", number }, { "Miktar", quantity }, { "AnaMiktari", quantity * u.Factor }, { "Brm", u.Name }, { "BrmSira", u.Sequence }, { "BrmCarpani", u.Factor }, { "BrmFiyati", price }, { "GirisCikisKodu", kind == 10 ? 1 : -1 }, { "Brut", quantity * price }, { "Net", quantity * price }, { "GenelTutar", quantity * price }, { "KayitTarihi", DateTime.Now }, { "Aciklama", description }, { "AmbarFisAltSatiri", false } };
            // Tax, discount, account and lot columns are zeroed, including Isk1–Isk8 and their
            // amounts, so the row passes schema validation with defined values.
            foreach (var key in new[] { "KdvOran", "Kdv", "IskTutari", "Masraf", "EkKdv", "CariHesapId", "CariHesapSubeId", "PersonelId", "PlasiyerId", "LotId", "BorsaTescilUcretOrani", "SgkPrimKesintisiOrani", "GvStopajOrani", "GenelIsk1", "GenelIskTutar1", "IsTanimId", "IsTanimKalemDetayId", "TevfikatPay", "TevfikatPayda", "TevfikatTutar" }.Concat(Enumerable.Range(1, 8).SelectMany(i => new[] { "Isk" + i, "Isk" + i + "Tutar" }))) d[key] = 0;
            int detail = await Write(t, "BelgeDetaylari", "ID", 0, d, ct);
            if (lot is not null)
            {
                // The lot movement carries a TUR of -1, so LotStock subtracts this base quantity.
                // It is linked to both the detail row and the voucher.
                var lotMove = await Write(t, "TBL_DEPO_LOTHAREKET", "ID", 0, new() { { "ANAMIKTAR", quantity * u.Factor }, { "BelgeDetayId", detail }, { "IlgiliFisId", voucher }, { "LOTNO", S(lot, "LOTNO") }, { "LOTURUNYERIID", I(lot, "ID") }, { "Modul", 1 }, { "TARIH", h["Tarih"] }, { "TUR", -1 }, { "URUNKODU", S(lot, "URUNKODU") }, { "YUKLEMEFISTURU", 0 }, { "YUKLEMEID", 0 }, { "EKACIKLAMA", S(h, "No") + " Nolu Üretim Sarf Edilen" } }, ct);
                // The detail row is updated after the lot movement exists, because the two rows
                // reference each other.
                await Write(t, "BelgeDetaylari", "ID", detail, new() { { "LotId", I(lot, "ID") }, { "LotHareketId", lotMove }, { "LotYeniOlustu", false } }, ct);
            }
        }
        // Kind 10 writes a single movement for the product at price 0. It goes to the recipe's
        // output warehouse when set, otherwise the recipe warehouse.
        if (kind == 10)
            await Movement(product, N(h, "Miktar"), unit, I(recipe, "AmbarCiktiId") > 0 ? await Reference("MalzemeAmbarlari", "ID", I(recipe, "AmbarCiktiId"), t, ct) : warehouse, 0m, S(h, "Aciklama"), null);
        else foreach (var l in lines.Where(l => N(l.Values, "Miktar") != 0)) await Movement(l.Material, N(l.Values, "Miktar"), l.Unit, l.Warehouse, l.Price * l.Unit.Factor, S(l.Values, "Aciklama"), l.Lot);
    }
    private async Task RemoveVouchers(SqlTransaction t, Snapshot s, CancellationToken ct)
    {
        // Each lot-linked movement must find its lot movement in the snapshot, otherwise the
        // removal fails with 409. The lot's access is also rechecked.
        foreach (var r in s.Movements.Where(r => I(r, "LotHareketId") > 0))
        {
            var move = s.Lots.SingleOrDefault(m => I(m, "ID") == I(r, "LotHareketId")) ?? throw new CardRuleException("Lot hareketi bağlantısı bulunamadı.", 409);
            await Lot(I(r, "LotId"), t, ct);
            // Lot movements that match these fields are rewritten to Modul 1, with BelgeDetayId
            // pointing at the movement row. That is the shape SaveVouchers writes, before the
            // graph store deletes them.
            if (I(move, "Modul") == 9 && I(move, "BelgeDetayId") == I(r, "BelgeId") && I(move, "IlgiliFisId") == I(r, "BelgeId") && I(move, "LOTURUNYERIID") == I(r, "LotId") && I(move, "TUR") == -1 && I(r, "Turu") == 25) await Write(t, "TBL_DEPO_LOTHAREKET", "ID", I(move, "ID"), new() { { "Modul", 1 }, { "BelgeDetayId", I(r, "ID") } }, ct);
        }
        // The movement graph, including lot links, is deleted through LotDocumentGraphStore before
        // the raw rows below.
        await new LotDocumentGraphStore(connection, t, context.Company, timeout, 1).Delete(s.Movements, ct);
        foreach (var v in s.Vouchers)
        {
            // A voucher may be referenced only by BelgeDetaylari.BelgeId, since those rows are
            // deleted next. Any other reference blocks the removal.
            await SqlRecordReferenceGuard.DemandNone(connection, t, timeout, "MalzemeFisleri", "Id", I(v, "Id"), ["MalzemeFisId", "MalzemeFisiId"], (schema, table, field) => schema == "dbo" && table == "BelgeDetaylari" && field == "BelgeId", ct);
            var catalog = await Rows(t, "SELECT Id FROM dbo.BelgeDetaySeriler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu=@type", ct, ("@id", I(v, "Id")), ("@type", I(v, "Turu")));
            // Vouchers with serial-number rows are blocked with 409 rather than deleted.
            if (catalog.Count > 0) throw new CardRuleException("Fişe bağlı seri hareketleri var. Önce bağlı kayıtları kaldırın.", 409);
        }
        // Movements are deleted before vouchers because they reference the vouchers through
        // BelgeId.
        foreach (var r in s.Movements) await Exec(t, "DELETE dbo.BelgeDetaylari WHERE ID=@id AND SirketKodu=@c", ct, ("@id", I(r, "ID")), ("@c", context.Company));
        foreach (var v in s.Vouchers) await Exec(t, "DELETE dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@c", ct, ("@id", I(v, "Id")), ("@c", context.Company));
    }
    private async Task SaveFiles(SqlTransaction t, int id, Snapshot? before, FreeProductionWrite input, CancellationToken ct)
    {
        var deleted = input.DeletedFiles ?? [];
        // Only admins may delete attachments. A non-empty delete list from anyone else is denied.
        if (deleted.Length > 0 && !context.Admin) throw new ErpAccessDeniedException();
        // Distinct stops a repeated id from being deleted and logged twice.
        foreach (var file in deleted.Distinct())
        {
            // Each deleted file must belong to the stored document. On a new document, any delete
            // id is therefore denied.
            var old = before?.Files.SingleOrDefault(r => I(r, "Id") == file) ?? throw new ErpAccessDeniedException();
            await Exec(t, "DELETE dbo.SerbestUretimDokuman WHERE Id=@file AND BelgeId=@id", ct, ("@file", file), ("@id", id));
            // Every attachment deletion gets its own log entry with the file name and description.
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 9, input.Kind, id, "Serbest Üretim Ek Sil", false, ct, true, null, ErpBusinessLog.Card(S(before!.Header, "No"), S(old, "DosyaAdi"), S(old, "Aciklama")));
        }
        var store = new ErpCardAttachments(connection, t, timeout, new("", "SerbestUretimDokuman", "BelgeId", false, false, "resim"));
        foreach (var file in input.Files ?? [])
        {
            // An upload without bytes rejects the whole save, which then rolls back.
            if (file is null || file.Bytes is null || file.Bytes.Length == 0) throw new ArgumentException("Dosya seçin.");
            await store.Change(id, 0, "document-add", file.Description, null, file.Name, PropertyTypeCards.DocumentMime(file.Name), file.Bytes, context.Company, context.UserId, ct);
        }
    }
    /// <summary>
    /// The version hashes the whole record, covering header, lines, vouchers, movements, file
    /// hashes and lot rows.
    /// </summary>
    private sealed record Snapshot(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, List<Dictionary<string, object?>> Vouchers, List<Dictionary<string, object?>> Movements, List<Dictionary<string, object?>> Files, List<Dictionary<string, object?>> Lots) { internal string Version => SectoralDefinitionStore.Version(this); }
    /// <summary>
    /// Price is per base unit. Warehouse is the line warehouse or, in a preview, the recipe
    /// warehouse.
    /// </summary>
    private sealed record Planned(Dictionary<string, object?> Values, Dictionary<string, object?> Material, InvoiceUnit Unit, Dictionary<string, object?> Warehouse, Dictionary<string, object?>? Lot, decimal Price);
    internal async Task<object> Delete(ProductionDocumentCommand input, CancellationToken ct)
    {
        // The scope must match, and deletion requires explicit confirmation.
        Scope(input.Scope); if (!input.Confirmed) throw new ArgumentException("Serbest üretim silme onayı gerekiyor.");
        using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct); var t = (SqlTransaction)transaction;
        var s = await Read(input.Id, t, ct);
        // The snapshot version from Open must still match, otherwise the delete fails with 409.
        if (s.Version != input.Version) throw new CardRuleException("Serbest üretim veya bağlı kayıtlar değişmiş. Yeniden açın.", 409);
        // Vouchers and movements go first, then lines and files, and finally the header once no
        // other references remain.
        await RemoveVouchers(t, s, ct);
        await Exec(t, "DELETE dbo.SerbestUretimDetaylari WHERE SUretimId=@id AND SirketKodu=@c", ct, ("@id", input.Id), ("@c", context.Company));
        await Exec(t, "DELETE dbo.SerbestUretimDokuman WHERE BelgeId=@id", ct, ("@id", input.Id));
        // Blocks deletion while any table other than this one references the document's UretimId.
        await SqlRecordReferenceGuard.DemandNone(connection, t, timeout, "SerbestUretimler", "UretimId", input.Id, [], (schema, table, field) => schema == "dbo" && table == "SerbestUretimler" && field == "UretimId", ct);
        await Exec(t, "DELETE dbo.SerbestUretimler WHERE UretimId=@id AND SirketKodu=@c", ct, ("@id", input.Id), ("@c", context.Company));
        // The logged total is the sum of the removed vouchers' amounts, computed from the
        // snapshot.
        await Log(t, input.Id, "Sil", s.Header, s.Vouchers.Sum(v => N(v, "Tutar")), ct);
        await t.CommitAsync(ct);
        return new { deleted = input.Id, ok = true };
    }
    /// <summary>
    /// Maps grid aliases to projected columns: Brm to Brm1, Kategori to category, AltKategori to
    /// subcategory and Marka to brand. Other keys pass through unchanged.
    /// </summary>
    internal static string Field(string k) => k switch { "Brm" => "Brm1", "Kategori" => "category", "AltKategori" => "subcategory", "Marka" => "brand", _ => k };
}
