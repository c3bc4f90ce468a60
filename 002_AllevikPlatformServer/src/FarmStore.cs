/*
 * Reads and writes farm records for one company: animal species, animals, and feed deductions,
 * whose costs are spread over animals. Every query is limited to the context's company. Feed rows
 * and their linked rows are also limited to the user's departments, and material rows to the
 * user's material scope, and a failed check reads as access denied. Reads return a version token,
 * a SHA-256 hash of the serialized rows. Save and Command reread the locked rows inside a
 * serializable transaction and reject the change when the token differs. Saving a feed rewrites
 * its whole graph in that one transaction: header, lines, stock voucher and rows, lot bindings and
 * animal cost allocations, and the old rows are deleted afterwards.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed partial class FarmStore(SqlConnection connection, FarmContext context, int timeout, Dictionary<string, object>? policy = null) {
    /// <summary>
    /// Text columns that bulk animal inserts fill with an empty string when the row being built
    /// does not already set them.
    /// </summary>
    static readonly HashSet<string> AnimalText = new(
        "Kodu Adi KupeNo KupeNoSolKulak DetayNot Ozelkod1 Ozelkod2 Ozelkod3 Ozelkod4 Ozelkod5".Split(' '),
        StringComparer.Ordinal);
    /// <summary>
    /// Every interpolated table name in this class comes from here or from a literal, so an unknown
    /// mode stops with an ArgumentException before any SQL is built.
    /// </summary>
    static string Table(string mode) => mode switch {
        "species" => "CiftlikHayvanTurleri", "animals" => "CiftlikHayvanlar", "feed" => "CiftlikYemDusumler", _ => throw new ArgumentException("Çiftlik modu geçersiz.")
    };
    /// <summary>
    /// Two reads give the same token only when their JSON serialization matches byte for byte, so a
    /// change to any serialized column gives a different token.
    /// </summary>
    internal static string Version(object row) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row, ErpDecimalJson.Report)));
    /// <summary>
    /// A null transaction runs the read outside any transaction, and the queries below then leave
    /// out their lock hints.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, t, sql, timeout, ct, args);
    /// <summary>
    /// A missing key or a null value reads as 0, converted with the invariant culture.
    /// </summary>
    static decimal N(IReadOnlyDictionary<string, object?> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0, System.Globalization.CultureInfo.InvariantCulture);
    static int I(IReadOnlyDictionary<string, object?> r, string key) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing key or a null value reads as an empty string.
    /// </summary>
    static string S(IReadOnlyDictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Only values that are already DateTime count; any other value gives null.
    /// </summary>
    static DateTime? D(IReadOnlyDictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is DateTime date ? date : null;
    /// <summary>
    /// Keeps an absent value as null instead of 0, so cost rules can tell a missing price from a
    /// zero one.
    /// </summary>
    internal static decimal? OptionalN(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is null ? null : N(r, key);
    /// <summary>
    /// Unrestricted users always pass. Other users must have the row's BolumKodu in their
    /// department set, and an empty code counts as a foreign department.
    /// </summary>
    void Department(Dictionary<string, object?> r) {
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(S(r, "BolumKodu"))) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// With a transaction, UPDLOCK and HOLDLOCK keep the row locked until commit, so no other
    /// writer can change it between the version check and the write. A missing row and another
    /// company's row both give access denied, not "not found".
    /// </summary>
    async Task<Dictionary<string, object?>> Raw(string mode, int id, SqlTransaction? t, CancellationToken ct) {
        var rows = await Rows(t, $"SELECT * FROM dbo.[{Table(mode)}] {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE Id=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", context.Company));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Only feed headers carry a department scope. Species and animal rows are checked by
        // company alone.
        if (mode == "feed") Department(row);
        return row;
    }
    /// <summary>
    /// Like Raw, but for referenced tables keyed by any column. Material rows must also pass the
    /// scope check on their YetkiKodu and BolumKodu.
    /// </summary>
    async Task<Dictionary<string, object?>> Ref(string table, string key, int id, SqlTransaction? t, CancellationToken ct) {
        var rows = await Rows(t, $"SELECT * FROM dbo.[{table}] {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE [{key}]=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", context.Company));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (table == "Malzemeler" && !MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments,
            S(row, "YetkiKodu"), S(row, "BolumKodu"))) throw new ErpAccessDeniedException();
        return row;
    }
    internal async Task<List<Dictionary<string, object?>>> List(string mode, CancellationToken ct) {
        // Animals whose species row is missing, or belongs to another company, are left out.
        // Lookup and AllAnimals apply the same filter.
        var sql = $"SELECT * FROM dbo.[{Table(mode)}] WHERE SirketKodu=@company {(mode == "animals" ? "AND EXISTS(SELECT 1 FROM dbo.CiftlikHayvanTurleri t WHERE t.Id=CiftlikHayvanlar.TurId AND t.SirketKodu=@company)" : "")} ORDER BY Id";
        var rows = await Rows(null, sql, ct, ("@company", context.Company));
        if (mode == "feed" && !context.Access.Unrestricted) rows = rows.Where(r => context.Access.Departments.Contains(S(r, "BolumKodu"))).ToList();
        var result = new List<Dictionary<string, object?>>();
        foreach (var source in rows) {
            var row = new Dictionary<string, object?>(source, StringComparer.Ordinal);
            // The token is hashed from the untouched source row, before id is added or Resim is
            // removed, so it matches the token Raw's row gives in Save and Command.
            row["id"] = source["Id"]; row["version"] = Version(source); row.Remove("Resim"); result.Add(row);
        }
        if (mode == "animals") {
            // Sums cost allocations per animal and allocation type in one query. Rows with a null
            // type are excluded.
            var movements = await Rows(null, "SELECT HayvanId,YansitmaTuru,SUM(Tutar) Tutar FROM dbo.CiftlikHayvanGiderYansitmalari WHERE SirketKodu=@company AND YansitmaTuru IS NOT NULL GROUP BY HayvanId,YansitmaTuru", ct, ("@company", context.Company));
            foreach (var row in result) {
                // Durumu 0, 1 and 2 get a label. A null value or any other number gives an empty
                // label.
                row["DurumuYazi"] = row.GetValueOrDefault("Durumu") is null ? "" : I(row, "Durumu") switch { 0 => "Öldü", 1 => "Sağlam", 2 => "Satıldı.", _ => "" };
                // Kinds 0 and 1 match their type exactly, and kind 2 collects every type above 1.
                // Example: types 2 and 3 of 10 and 4 for one animal give DigerGiderleri 14.
                foreach (var (field, kind) in new[] { ("YemMaliyeti", 0), ("VeterinerMaliyeti", 1), ("DigerGiderleri", 2) })
                    row[field] = movements.Where(c => I(c, "HayvanId") == I(row, "Id") && (kind == 2 ? I(c, "YansitmaTuru") > 1 : I(c, "YansitmaTuru") == kind)).Sum(c => N(c, "Tutar"));
            }
            // Runs after all three cost columns are set, because the total uses them together with
            // the purchase price and withholding taxes.
            foreach (var row in result)
                row["ToplamMaliyeti"] = FarmRules.AnimalTotal(N(row, "AlimBedeli"), N(row, "StopajVergiler"), N(row, "YemMaliyeti"), N(row, "VeterinerMaliyeti"), N(row, "DigerGiderleri"));
        }
        // Feed rows get the snapshot token, which also covers lines, stock, vouchers, lots and lot
        // moves, so List, Card and Command all compare the same value. Each row costs a full
        // snapshot and a warehouse lookup.
        if (mode == "feed") {
            foreach (var row in result) {
                var snapshot = await Snapshot(I(row, "Id"), null, ct);
                row["version"] = snapshot.Version;
                var warehouse = await Ref("MalzemeAmbarlari", "ID", I(row, "AmbarId"), null, ct);
                // Replaces the numeric warehouse id with the warehouse code for display. Save
                // still expects the numeric id.
                row["AmbarId"] = S(warehouse, "AmbarKodu");
            }
        }
        return result;
    }
    /// <summary>
    /// Species and animal cards are the raw row plus its token. A feed card is read inside one
    /// repeatable-read transaction, so the snapshot, materials, lots and animals are read under
    /// locks and match each other. If anything throws, the transaction is disposed without a
    /// commit.
    /// </summary>
    internal async Task<object> Card(string mode, int id, CancellationToken ct) {
        if (mode != "feed") { var row = await Raw(mode, id, null, ct); return new { header = row, version = Version(row) }; }
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var snapshot = await Snapshot(id, tx, ct);
        // Throws when a lot-bound stock row cannot be paired with a line, so such a card cannot be
        // opened.
        var stockMap = LineStocks(snapshot);
        var lines = new List<Dictionary<string, object?>>();
        foreach (var line in snapshot.Lines) {
            var material = await Ref("Malzemeler", "MalzemeId", I(line, "MalzemeId"), tx, ct);
            var display = new Dictionary<string, object?>(line) { ["Kodu"] = S(material, "Kodu"), ["Adi"] = S(material, "Adi"), ["Units"] = InvoiceUnits.Read(material) };
            var move = stockMap.GetValueOrDefault(I(line, "Id"));
            // A line with no paired stock row, or whose stock row has no lot, shows LotId 0 and
            // gets no LotNo.
            var lotId = move == null ? 0 : I(move, "LotId");
            display["LotId"] = lotId;
            // A lot card that cannot be read for this company is treated as access denied.
            if (lotId > 0) display["LotNo"] = S(await LotStore.DocumentCard(connection, tx, lotId, context.Company, timeout, ct) ?? throw new ErpAccessDeniedException(), "LOTNO");
            lines.Add(display);
        }
        var animals = new List<Dictionary<string, object?>>();
        // Each allocation row adds one entry, so an animal with several allocation periods appears
        // more than once.
        foreach (var item in snapshot.Allocations) { var row = await Raw("animals", I(item, "HayvanId"), tx, ct); animals.Add(new() { ["id"] = I(row, "Id"), ["code"] = S(row, "Kodu"), ["name"] = S(row, "Adi") }); }
        await tx.CommitAsync(ct);
        return new { header = snapshot.Header, version = snapshot.Version, lines, allocations = snapshot.Allocations, animals };
    }
    /// <summary>
    /// Returns the choices for a feed editor: the departments the user may use, every warehouse of
    /// the company, and the "standard" numbering series for scope 35 and 2, the same pair Audit
    /// passes for feed entries.
    /// </summary>
    internal async Task<object> Editor(CancellationToken ct) {
        var departments = await Rows(null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", context.Company));
        if (!context.Access.Unrestricted) departments = departments.Where(r => context.Access.Departments.Contains(S(r, "code"))).ToList();
        var scope = new ErpNumberScope(context.Company, context.UserId, context.Department,
            35, 2);
        var warehouses = await Rows(null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", context.Company));
        var numbers = await ErpNumbering.Read(connection, null, scope, ct);
        return new { departments, warehouses, numbers = numbers.Where(n => n.Mode == "standard") };
    }
    /// <summary>
    /// Search text is capped at 100 characters. Each query asks for 101 rows, so a 101st row only
    /// signals that there are more. An empty search matches every row, and any other search is a
    /// substring match on the concatenated code, name and, for animals, ear tag.
    /// </summary>
    internal async Task<object> Lookup(string field, string search, CancellationToken ct, DateTime? end = null) {
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var sql = field switch {
            "species" => "SELECT TOP(101) Id id,Kodu code,Adi name FROM dbo.CiftlikHayvanTurleri WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,CONCAT(Kodu,' ',Adi))>0) ORDER BY Kodu,Id",
            "animals" => "SELECT TOP(101) Id id,Kodu code,Adi name,KupeNo,TurAdi,Durumu,DogumTarihi,AlimTarihi,SonDurumTarihi FROM dbo.CiftlikHayvanlar WHERE SirketKodu=@company AND EXISTS(SELECT 1 FROM dbo.CiftlikHayvanTurleri t WHERE t.Id=CiftlikHayvanlar.TurId AND t.SirketKodu=@company) AND (@end IS NULL OR AlimTarihi IS NULL OR AlimTarihi<=@end) AND (@search='' OR CHARINDEX(@search,CONCAT(Kodu,' ',Adi,' ',KupeNo))>0) ORDER BY Kodu,Id",
            "materials" => "SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka Marka FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu<4 AND (@search='' OR CHARINDEX(@search,CONCAT(m.Kodu,' ',m.Adi))>0) AND {scope} ORDER BY m.Kodu,m.MalzemeId",
            _ => throw new ArgumentException("Seçim alanı geçersiz.")
        };
        // A raw command is used because the material scope clause adds its own parameters to this
        // same command.
        using var command = new SqlCommand(sql, connection) { CommandTimeout = timeout };
        // DBNull makes "@end IS NULL" true, so no end date leaves animals unfiltered by purchase
        // date.
        if (field == "animals") command.Parameters.AddWithValue("@end", end ?? (object)DBNull.Value);
        // Only the materials query contains the {scope} placeholder. It is replaced with the
        // clause MaterialService.Scope builds against the alias m.
        if (field == "materials") command.CommandText = sql.Replace("{scope}", MaterialService.Scope(command, context.Access, "m"));
        command.Parameters.AddWithValue("@company", context.Company); command.Parameters.AddWithValue("@search", search);
        // Example: 101 rows come back as 100 rows with hasMore true, and 100 rows as 100 rows with
        // hasMore false.
        var rows = await MaterialService.Read(command, ct); return new { rows = rows.Take(100), hasMore = rows.Count > 100 };
    }
    /// <summary>
    /// Id 0 means insert, both for schema validation and for the writer. The return value is the id
    /// of the row written.
    /// </summary>
    async Task<int> Write(SqlTransaction t, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct) {
        var schema = await SqlRecordSchema.Read(connection, t, table, timeout, ct);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, t, table, key, id, values, timeout, ct);
    }
    /// <summary>
    /// Inserts get the Ekleyen fields and EklemeZamani. Updates get the Duzelten fields and
    /// DuzeltmeZamani. The time is local server time.
    /// </summary>
    void Stamp(Dictionary<string, object?> values, bool insert) {
        var prefix = insert ? "Ekleyen" : "Duzelten"; values[prefix + "KullaniciId"] = context.UserId; values[prefix + "KullaniciAdiSoyadi"] = context.UserName + " · Web App"; values[insert ? "EklemeZamani" : "DuzeltmeZamani"] = DateTime.Now;
    }
    /// <summary>
    /// Writes the business log entry in the caller's transaction, so it commits or rolls back with
    /// the change. Feed entries add a document summary with the warehouse code and name; cards log
    /// code, name and note. The two flags are true for "Ekle" and for "Sil".
    /// </summary>
    async Task Audit(SqlTransaction t, string mode, int id, Dictionary<string, object?> row, string action, CancellationToken ct) {
        var detail = mode == "feed" ? ErpBusinessLog.Document(D(row, "BaslangicTarihi"), S(row, "No"), "Yem Düşüm", N(row, "Tutar"), null, null, null, S(row, "Aciklama"), "Tutar (TL)") : ErpBusinessLog.Card(S(row, "Kodu"), S(row, "Adi"), S(row, "DetayNot"));
        if (mode == "feed") {
            var warehouse = await Ref("MalzemeAmbarlari", "ID", I(row, "AmbarId"), t, ct);
            detail += " · " + ErpBusinessLog.Fields(("Ambar", ErpBusinessLog.RecordName(S(warehouse, "AmbarKodu"), S(warehouse, "Adi"))));
        }
        await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 35, mode == "feed" ? 2 : 1,
            id, "Çiftlik · " + action, action == "Ekle", ct, action == "Sil", null, detail, null, null);
    }
    async Task Unique(SqlTransaction t, string mode, string key, string value, int id, CancellationToken ct) {
        var rows = await Rows(t, $"SELECT TOP(1) Id FROM dbo.[{Table(mode)}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{key}]=@value AND Id<>@id", ct, ("@company", context.Company), ("@value", value), ("@id", id));
        if (rows.Count > 0) throw new CardRuleException(value + " kodu/numarası başka bir kayıtta kullanılmış.");
    }
    /// <summary>
    /// The request scope must equal the context scope, and Parse turns the posted values into
    /// column values first. Species and animals are saved here, and feeds are handed to SaveFeed.
    /// Every step runs in one serializable transaction that commits only at the end.
    /// </summary>
    internal async Task<object> Save(string mode, FarmSave input, CancellationToken ct) {
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        if (input.Id < 0 || input.Values is null) throw new ArgumentException("Çiftlik kaydı geçersiz.");
        var values = Parse(mode, input.Values); await using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        if (mode == "feed") { var result = await SaveFeed(t, input, values, ct); await t.CommitAsync(ct); return result; }
        var previous = input.Id > 0 ? await Raw(mode, input.Id, t, ct) : null;
        // The existing row was read under lock, so a matching token means nothing changed since
        // the client read it.
        if (previous != null && Version(previous) != input.Version) throw new CardRuleException("Kayıt değişmiş. Yeniden açın.");
        var merged = previous == null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(previous);
        // The merged row is used for validation, the uniqueness check and the audit text, but only
        // the posted values are written.
        foreach (var pair in values) merged[pair.Key] = pair.Value;
        await Unique(t, mode, "Kodu", S(merged, "Kodu"), input.Id, ct);
        // An edit that posts no values commits without writing or logging, after the code check
        // has run.
        if (previous != null && values.Count == 0) { await t.CommitAsync(ct); return new { id = input.Id }; }
        if (mode == "animals") {
            if (S(merged, "Adi") == "") throw new ArgumentException("Hayvan Adı Boş Olamaz");
            if (I(merged, "TurId") <= 0) throw new ArgumentException("Hayvan Türü Boş Olamaz!");
            // Ref throws access denied for a species that is missing or belongs to another
            // company. TurAdi is refreshed from the species on every animal save, even when TurId
            // is unchanged.
            var species = await Ref("CiftlikHayvanTurleri", "Id", I(merged, "TurId"), t, ct); values["TurAdi"] = species["Adi"];
            // Example: Tipi 3 stores TipiYazi as FarmRules.Types[3], while 6 or -1 is rejected.
            if (values.ContainsKey("Tipi")) { var ti = I(values, "Tipi"); if (ti is < 0 or > 5) throw new ArgumentException("Hayvan tipi geçersiz."); values["TipiYazi"] = FarmRules.Types[ti]; }
            if (values.ContainsKey("Durumu")) { var di = I(values, "Durumu"); if (di is < 0 or > 2) throw new ArgumentException("Hayvan durumu geçersiz."); }
            Stamp(values, previous == null);
        }
        // Only inserts set the company, so an edit cannot move a row to another company.
        if (previous == null) values["SirketKodu"] = context.Company;
        var id = await Write(t, Table(mode), "Id", input.Id, values, ct); await Audit(t, mode, id, merged, previous == null ? "Ekle" : "Düzenle", ct); await t.CommitAsync(ct); return new { id };
    }
    /// <summary>
    /// Runs one action in a serializable transaction: "bulk" inserts animals, "status" changes an
    /// animal's status, and "delete" removes a record. Any other action, or "status" outside
    /// animals, throws.
    /// </summary>
    internal async Task<object> Command(string mode, FarmCommand input, CancellationToken ct) {
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        if (input.Action == "bulk") {
            // Bulk creation accepts animals only, 1 to 250 rows, an ear tag length of 12 or 14,
            // and a status from 0 to 2.
            if (mode != "animals" || input.Bulk is null || input.Bulk.Count is < 1 or > 250 || input.Bulk.Length is not (12 or 14) || input.Bulk.Status is < 0 or > 2) throw new ArgumentException("Toplu hayvan bilgileri geçersiz.");
            var species = await Ref("CiftlikHayvanTurleri", "Id", input.Bulk.SpeciesId, t, ct);
            for (var i = 0; i < input.Bulk.Count; i++) {
                // The tag comes from index i, so the rows get consecutive tags from the start
                // value. The same tag fills Kodu and both ear tag columns.
                var tag = FarmRules.EarTag(input.Bulk.Country, input.Bulk.Province, input.Bulk.Start, i, input.Bulk.Length);
                // Bulk rows take today as the birth date and type 0.
                var row = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["Kodu"] = tag, ["Adi"] = input.Bulk.Name, ["TurId"] = input.Bulk.SpeciesId, ["TurAdi"] = species["Adi"], ["Durumu"] = input.Bulk.Status, ["KupeNo"] = tag, ["KupeNoSolKulak"] = tag, ["DogumTarihi"] = DateTime.Today, ["AlimTarihi"] = input.Bulk.Purchase, ["Tipi"] = 0, ["TipiYazi"] = FarmRules.Types[0], ["AlimBedeli"] = input.Bulk.Price, ["StopajVergiler"] = input.Bulk.Taxes };
                // Fills DetayNot and the Ozelkod fields with empty strings; the other text columns
                // are already set above.
                foreach (var field in AnimalText.Where(f => !row.ContainsKey(f))) row[field] = "";
                Stamp(row, true);
                // Each inserted animal gets its own audit entry inside the same transaction.
                var id = await Write(t, Table(mode), "Id", 0, row, ct); await Audit(t, mode, id, row, "Ekle", ct);
            }
            await t.CommitAsync(ct); return new { inserted = input.Bulk.Count };
        }
        // Raw locks the target row. For a feed, the snapshot also locks every linked row, and its
        // token replaces the row token in the check below.
        var raw = await Raw(mode, input.Id, t, ct);
        FarmSnapshot? snapshot = mode == "feed" ? await Snapshot(input.Id, t, ct) : null;
        if ((snapshot?.Version ?? Version(raw)) != input.Version) throw new CardRuleException("Kayıt veya bağlı kayıtlar değişmiş. Yenileyin.");
        if (input.Action == "status" && mode == "animals") {
            if (input.Status is < 0 or > 2) throw new ArgumentException("Hayvan durumu geçersiz.");
            // A status other than 1 stamps SonDurumTarihi with the current time. Status 1 leaves
            // the stored date as it is.
            var values = new Dictionary<string, object?> { ["Durumu"] = input.Status }; if (input.Status != 1) values["SonDurumTarihi"] = DateTime.Now;
            Stamp(values, false); await Write(t, Table(mode), "Id", input.Id, values, ct); await Audit(t, mode, input.Id, raw, "Durum", ct);
        } else if (input.Action == "delete") {
            // An animal referenced by any stock detail row or feed cost allocation cannot be deleted.
            if (mode == "animals" && (await Rows(t, "SELECT TOP(1) ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE HayvanId=@id UNION ALL SELECT TOP(1) Id FROM dbo.CiftlikHayvanGiderYansitmalari WITH(UPDLOCK,HOLDLOCK) WHERE HayvanId=@id", ct, ("@id", input.Id))).Count > 0)
                throw new CardRuleException("Hayvan Silinemez Hareket Görmüş!");
            // A feed's lines, stock rows, vouchers, allocations and lot links are removed before
            // its header.
            if (snapshot != null) await RemoveFeed(t, snapshot, true, ct);
            // The audit runs before the DELETE, while the row and its warehouse can still be read.
            await Audit(t, mode, input.Id, raw, "Sil", ct);
            await Execute(t, "DELETE dbo.[" + Table(mode) + "] WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.Id), ("@company", context.Company));
        } else throw new ArgumentException("Çiftlik komutu geçersiz.");
        await t.CommitAsync(ct); return new { deleted = true };
    }
    /// <summary>
    /// Null argument values are sent as DBNull.
    /// </summary>
    async Task Execute(SqlTransaction t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) {
        using var c = new SqlCommand(sql, connection, t) { CommandTimeout = timeout };
        foreach (var (name, val) in args) c.Parameters.AddWithValue(name, val ?? DBNull.Value);
        await c.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Returns every animal with a valid species whose purchase date is unknown or on or before the
    /// end date, without a row limit.
    /// </summary>
    internal async Task<object> AllAnimals(DateTime end, CancellationToken ct) {
        var rows = await Rows(null, "SELECT Id id,Kodu,Adi FROM dbo.CiftlikHayvanlar WHERE SirketKodu=@company AND EXISTS(SELECT 1 FROM dbo.CiftlikHayvanTurleri t WHERE t.Id=CiftlikHayvanlar.TurId AND t.SirketKodu=@company) AND (AlimTarihi IS NULL OR AlimTarihi<=@end) ORDER BY Id", ct, ("@company", context.Company), ("@end", end));
        return new { rows };
    }
    /// <summary>
    /// Converts a unit price from the previous unit factor to the chosen unit's factor. It reads
    /// the material, checks scope and writes nothing.
    /// </summary>
    internal async Task<object> ChangeUnit(FarmUnitChange input, CancellationToken ct) {
        var material = await Ref("Malzemeler", "MalzemeId", input.MaterialId, null, ct);
        var units = InvoiceUnits.Read(material);
        var unit = units.SingleOrDefault(u => u.Sequence == input.Sequence) ?? throw new ArgumentException("Malzeme birimi geçersiz.");
        var price = MaterialVoucherRules.UnitPriceAfterChange(input.Price, input.PreviousFactor, unit.Factor);
        return new { price, unit, units };
    }
    /// <summary>
    /// Turns a barcode or an exact material code into a material id. The code query takes the
    /// lowest MalzemeId when several rows share a code. Ref then applies the scope check, and type
    /// 5 materials are reported as not found.
    /// </summary>
    internal async Task<object> ResolveMaterial(string kind, string value, CancellationToken ct) {
        if (value.Length is < 1 or > 100) throw new ArgumentException("Geçerli bir malzeme kodu/barkod girin.");
        int materialId;
        if (kind == "barcode") {
            var barcode = await SqlMaterialBarcodeStore.Resolve(connection, context.Company, value, timeout, ct);
            materialId = I(barcode ?? throw new ArgumentException("Barkod bulunamadı: " + value), "MalzemeId");
        } else if (kind == "code") {
            var found = await Rows(null, "SELECT TOP(1) MalzemeId FROM dbo.Malzemeler WHERE SirketKodu=@company AND Kodu=@value ORDER BY MalzemeId", ct,
                ("@company", context.Company), ("@value", value));
            materialId = I(found.FirstOrDefault() ?? throw new ArgumentException("Malzeme bulunamadı: " + value), "MalzemeId");
        } else throw new ArgumentException("Malzeme eşleme türü geçersiz.");
        var row = await Ref("Malzemeler", "MalzemeId", materialId, null, ct);
        if (I(row, "Turu") == 5) throw new ArgumentException("Malzeme bulunamadı: " + value);
        return new { id = materialId, code = S(row, "Kodu"), name = S(row, "Adi") };
    }
    /// <summary>
    /// The material is read only so that Ref rejects an unknown or out-of-scope material before any
    /// lots are listed.
    /// </summary>
    internal async Task<object> LotChoices(int material, string search, CancellationToken ct) {
        var item = await Ref("Malzemeler", "MalzemeId", material, null, ct);
        var rows = await new LotStore(connection, null, context.Company, timeout, context.Access).DocumentChoices(material, false, search, ct);
        return new { rows = rows.Take(100), hasMore = rows.Count > 100 };
    }
    /// <summary>
    /// Pairs each feed line, in line order, with one stock row of the same material and unit
    /// sequence. It prefers a row with equal quantity and unit price, falls back to the first
    /// candidate, and removes the chosen row so no row serves two lines. Example: lines of 5 and 3
    /// against stock rows of 3 and 5 pair 5 with 5 and 3 with 3.
    /// </summary>
    static Dictionary<int, Dictionary<string, object?>> LineStocks(FarmSnapshot snapshot) {
        var stock = new List<Dictionary<string, object?>>(snapshot.Stock); var map = new Dictionary<int, Dictionary<string, object?>>();
        foreach (var line in snapshot.Lines) {
            var candidates = stock.Where(s => I(s, "MalzemeId") == I(line, "MalzemeId") && I(s, "BrmSira") == I(line, "BrmSira")).ToArray();
            var move = candidates.FirstOrDefault(s => N(s, "Miktar") == N(line, "Miktar") && N(s, "BrmFiyati") == N(line, "BrmFiyati")) ?? candidates.FirstOrDefault();
            if (move != null) { map[I(line, "Id")] = move; stock.Remove(move); }
        }
        // Leftover stock rows without lot data are ignored, but a leftover lot-bound row means the
        // lot link cannot be placed and stops the operation.
        if (stock.Any(s => I(s, "LotId") > 0 || I(s, "LotHareketId") > 0)) throw new CardRuleException("Yem düşümünün lot bağlı stok kalemiyle yem kalemi eşleşmiyor. Bağlantıları kontrol edin.");
        return map;
    }
    /// <summary>
    /// Loads a feed header and everything linked to it through YemDusumId. Each linked row must
    /// belong to the company and pass the department check. With a transaction, every row read
    /// stays locked until commit.
    /// </summary>
    async Task<FarmSnapshot> Snapshot(int id, SqlTransaction? t, CancellationToken ct) {
        var header = await Raw("feed", id, t, ct); var hint = t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        // Child tables are filtered by YemDusumId alone. Company and department are checked on
        // each row afterwards.
        async Task<List<Dictionary<string, object?>>> child(string table, string order) => await Rows(t, $"SELECT * FROM dbo.[{table}] {hint} WHERE YemDusumId=@id ORDER BY [{order}]", ct, ("@id", id));
        var lines = await child("CiftlikYemDusumDetaylari", "Id"); var allocations = await child("CiftlikHayvanGiderYansitmalari", "Id"); var stock = await child("BelgeDetaylari", "ID"); var vouchers = await child("MalzemeFisleri", "Id");
        foreach (var row in lines.Concat(allocations).Concat(stock).Concat(vouchers)) { if (S(row, "SirketKodu") != context.Company) throw new ErpAccessDeniedException(); Department(row); }
        var lotIds = stock.Select(r => I(r, "LotId")).Where(i => i > 0).Distinct().ToArray();
        var detailIds = stock.Select(r => I(r, "ID")).ToArray();
        // Id lists go in as a single JSON parameter expanded by OPENJSON. An empty list skips the
        // query.
        var lots = lotIds.Length == 0 ? [] : await Rows(t, $"SELECT * FROM dbo.TBL_DEPO_LOTURUNYERI {hint} WHERE ID IN(SELECT CONVERT(int,value) FROM OPENJSON(@ids)) ORDER BY ID", ct, ("@ids", JsonSerializer.Serialize(lotIds)));
        var moves = detailIds.Length == 0 ? [] : await Rows(t, $"SELECT * FROM dbo.TBL_DEPO_LOTHAREKET {hint} WHERE BelgeDetayId IN(SELECT CONVERT(int,value) FROM OPENJSON(@ids)) ORDER BY ID", ct, ("@ids", JsonSerializer.Serialize(detailIds)));
        // Lots and lot moves are hashed into the token but not returned, so a change to a linked
        // lot alone still invalidates a client's copy.
        return new FarmSnapshot(header, lines, allocations, stock, vouchers, Version(new { header, lines, allocations, stock, vouchers, lots, moves }));
    }
    /// <summary>
    /// Sales and purchase prices come from the pricing service and need the company price policy.
    /// "last-purchase" and "cost" read stock history in a repeatable-read transaction up to the end
    /// of the given day.
    /// </summary>
    internal async Task<object> Price(int materialId, string kind, DateTime date, CancellationToken ct) {
        var material = await Ref("Malzemeler", "MalzemeId", materialId, null, ct);
        if (kind is "sales" or "purchases") { var listPrice = await new ErpPricingService(connection, context.Company, timeout).UtilityPrice(material, policy ?? throw new CardRuleException("Şirket fiyat ayarları okunamadı."), kind, date, ct); return new { price = listPrice, units = InvoiceUnits.Read(material) }; }
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        decimal price;
        // Example: any time on a day becomes 23:59:59 of that same day, so every movement of that
        // day counts.
        if (kind == "last-purchase") price = await ErpStockCost.Last(connection, t, context.Company, materialId, true, date.Date.AddDays(1).AddSeconds(-1), timeout, ct, true);
        else if (kind == "cost") {
            var rows = await Rows(t, "SELECT * FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND MalzemeId=@id AND Tarih<=@end ORDER BY Tarih,ID", ct, ("@company", context.Company), ("@id", materialId), ("@end", date.Date.AddDays(1).AddSeconds(-1)));
            // A missing movement date becomes DateTime.MinValue, and OptionalN keeps absent
            // applied-cost prices as null for FeedCost.
            price = FarmRules.FeedCost(rows.Select(r => new MaterialCostMovement(I(r, "ID"), D(r, "Tarih") ?? DateTime.MinValue, I(r, "GirisCikisKodu"), I(r, "Turu"), N(r, "AnaMiktari"), N(r, "Net"), N(r, "YansiyanAntrepoMasraflariNet"), OptionalN(r, "YansiyanAntrepoMasraflariFiyat"), N(r, "YansiyanGiderlerNet"), OptionalN(r, "YansiyanGiderlerNetFiyat"), N(r, "YansiyanDisTicaretMasraflari"), OptionalN(r, "YansiyanDisTicaretMasraflariFiyat"), N(r, "YansiyanFiyatFarkiHizmetBedeliGelirleri"), OptionalN(r, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"), S(r, "AmbarKodu"))));
            // A cost of zero or less falls back to the last purchase price.
            if (price <= 0) price = await ErpStockCost.Last(connection, t, context.Company, materialId, true, date.Date.AddDays(1).AddSeconds(-1), timeout, ct, true);
        } else throw new ArgumentException("Fiyat komutu geçersiz.");
        await t.CommitAsync(ct); return new { price, units = InvoiceUnits.Read(material) };
    }
    /// <summary>
    /// Deletes everything a snapshot links to a feed. Stock rows are reread under lock and their
    /// lot graph is removed first. Stock rows, vouchers, lines and allocations are then deleted by
    /// id within the company. Finally, lot cards that those rows used and that are now empty are
    /// removed.
    /// </summary>
    async Task RemoveFeed(SqlTransaction t, FarmSnapshot snapshot, bool delete, CancellationToken ct) {
        var stockIds = snapshot.Stock.Select(r => I(r, "ID")).ToArray();
        var stock = stockIds.Length == 0 ? [] : await Rows(t, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ID IN(SELECT CONVERT(int,value) FROM OPENJSON(@ids)) AND SirketKodu=@company", ct,
            ("@ids", JsonSerializer.Serialize(stockIds)), ("@company", context.Company));
        var graph = new LotDocumentGraphStore(connection, t, context.Company, timeout, 1);
        await graph.Delete(stock, ct, false);
        // Each table is deleted only when the snapshot holds ids for it.
        foreach (var (table, key, rows) in new[] { ("BelgeDetaylari", "ID", snapshot.Stock), ("MalzemeFisleri", "Id", snapshot.Vouchers), ("CiftlikYemDusumDetaylari", "Id", snapshot.Lines), ("CiftlikHayvanGiderYansitmalari", "Id", snapshot.Allocations) }) {
            var ids = rows.Select(r => I(r, key)).ToArray();
            if (ids.Length != 0) await Execute(t, $"DELETE dbo.[{table}] WHERE [{key}] IN(SELECT CONVERT(int,value) FROM OPENJSON(@ids)) AND SirketKodu=@company", ct,
                ("@ids", JsonSerializer.Serialize(ids)), ("@company", context.Company));
        }
        foreach (var lotId in snapshot.Stock.Select(r => I(r, "LotId")).Where(id => id > 0).Distinct())
            await graph.DeleteEmptyCard(lotId, Array.Empty<int>(), ct);
    }
    /// <summary>
    /// Saves a feed header and rebuilds its graph inside the caller's serializable transaction. It
    /// validates the header, lines and stock levels, collects warnings, checks lot balances, then
    /// writes the header, a stock voucher, new lines and stock rows with lot rebinding. Old rows
    /// are removed afterwards and the total is spread over the selected animals.
    /// </summary>
    async Task<object> SaveFeed(SqlTransaction t, FarmSave input, Dictionary<string, object?> values, CancellationToken ct) {
        // Up to 10,000 lines and 100,000 animals are accepted, and both arrays are required.
        if (input.Lines is null || input.Animals is null || input.Lines.Length > 10000 || input.Animals.Length > 100000) throw new ArgumentException("Yem düşüm kalemleri/hayvan seçimi geçersiz.");
        var before = input.Id > 0 ? await Snapshot(input.Id, t, ct) : null;
        if (before != null && before.Version != input.Version) throw new CardRuleException("Yem düşümü veya bağlı kayıtlar değişmiş. Yeniden açın.");
        var header = before == null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(before.Header);
        foreach (var pair in values) header[pair.Key] = pair.Value;
        // The header department is an access scope. Validate the complete
        // effective header after overlaying every request field; validating
        // only the parsed subset lets a foreign header survive an edit.
        Department(header);
        // Both dates are required; the start date is used only for allocation periods, and the end
        // date dates every stock row.
        var dateValue = D(header, "BaslangicTarihi") ?? throw new ArgumentException("Başlangıç tarihi seçin.");
        var end = D(header, "BitisTarihi") ?? throw new ArgumentException("Bitiş tarihi seçin.");
        var feedNo = S(header, "No"); if (feedNo.Length > 16) throw new ArgumentException("Fiş numarası en fazla 16 karakter olabilir.");
        // The feed number must be unique within the company, and an empty number is checked too.
        await Unique(t, "feed", "No", feedNo, input.Id, ct);
        // The effective department must exist exactly once in this company.
        var department = await Rows(t, "SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@department AND SirketKodu=@company", ct, ("@department", S(header, "BolumKodu")), ("@company", context.Company));
        if (department.Count != 1) throw new ErpAccessDeniedException();
        var warehouse = await Ref("MalzemeAmbarlari", "ID", I(header, "AmbarId"), t, ct);
        var oldStocks = before == null ? new Dictionary<int, Dictionary<string, object?>>() : LineStocks(before);
        var oldIds = input.Lines.Where(l => l.Id > 0).Select(l => l.Id).ToArray();
        // Posted line ids must be distinct and belong to the existing feed, so on a new feed any
        // positive id is rejected.
        if (oldIds.Distinct().Count() != oldIds.Length || oldIds.Any(id => before is null || !before.Lines.Any(l => I(l, "Id") == id))) throw new ErpAccessDeniedException();
        var prepared = new List<(FarmLine Line, InvoiceUnit Unit, decimal Amount, decimal Main)>();
        foreach (var line in input.Lines) {
            var material = await Ref("Malzemeler", "MalzemeId", line.MaterialId, t, ct);
            // A line with id 0 may reuse any old line with the same material and unit sequence; a
            // positive id must also match that old line's id.
            var old = before?.Lines.FirstOrDefault(l => (line.Id == 0 || I(l, "Id") == line.Id) && I(l, "MalzemeId") == line.MaterialId && I(l, "BrmSira") == line.Sequence);
            if (line.LotId < 0) throw new ArgumentException("Lot seçimi geçersiz.");
            // Existing lines keep their stored unit name and factor even if the material card has
            // changed since. New lines take the unit from the current card.
            var unit = old == null
                ? InvoiceUnits.Read(material).SingleOrDefault(u => u.Sequence == line.Sequence) ?? throw new ArgumentException("Malzeme birimi geçersiz.")
                : new InvoiceUnit(line.Sequence, S(old, "Brm"), N(old, "BrmCarpani"));
            var oldStock = line.Id > 0 ? oldStocks.GetValueOrDefault(line.Id) : null;
            // A lot-bound row whose quantity and factor are unchanged keeps its stored main
            // quantity. Otherwise main quantity is quantity times factor, for example 4 units of
            // factor 25 give 100.
            var main = oldStock != null && I(oldStock, "LotId") > 0 && N(oldStock, "Miktar") == line.Quantity && N(oldStock, "BrmCarpani") == unit.Factor
                ? N(oldStock, "AnaMiktari") : line.Quantity * unit.Factor;
            // Zero-quantity lines are dropped, so posting 0 removes a line from the feed.
            if (line.Quantity != 0) prepared.Add((line, unit, FarmRules.LineTotal(line.Quantity, line.Price), main));
        }
        var blockingIssues = new List<string>();
        // No selected animals is a warning that can be confirmed, not an error.
        if (input.Animals.Length == 0) blockingIssues.Add("Yem Düşülecek Hayvanlar Seçilmemiş");
        foreach (var group in prepared.GroupBy(l => l.Line.MaterialId)) {
            // Balance sums main quantities signed by GirisCikisKodu over every stock row of the
            // material in the warehouse.
            var stockRows = await Rows(t, "SELECT ISNULL(SUM(AnaMiktari*GirisCikisKodu),0) Balance FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id AND AmbarKodu=@warehouse", ct,
                ("@company", context.Company), ("@id", group.Key), ("@warehouse", S(warehouse, "AmbarKodu")));
            // While the warehouse is unchanged its balance already contains this document's old
            // outgoing rows, so the old lines' main quantities are added back. Example: a balance
            // of 40 after an old take of 10 gives 50 to compare against a new need of 45.
            var balance = N(stockRows[0], "Balance") + (before != null && I(before.Header, "AmbarId") == I(header, "AmbarId") ? before.Lines.Where(l => I(l, "MalzemeId") == group.Key).Sum(l => N(l, "AnaMiktari")) : 0);
            var outgoing = group.Sum(l => l.Main);
            var parametersRows = await Rows(t, "SELECT * FROM dbo.MalzemeAmbarParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND AmbarId=@warehouse", ct,
                ("@id", group.Key), ("@warehouse", I(header, "AmbarId")));
            // A material and warehouse pair must have at most one parameter row.
            if (parametersRows.Count > 1) throw new CardRuleException("Malzeme/ambar stok parametresi yinelenmiş.");
            var parameters = parametersRows.FirstOrDefault();
            // Level 2 stops the save and level 1 adds a confirmable warning; other levels are
            // ignored. Example: a balance of 50, safety stock 10 and an outgoing 45 pass the
            // negative check but warn on safety, since 40 is less than 45.
            if (parameters != null) foreach (var (danger, level, label) in new[] { (balance < outgoing, I(parameters, "NegatifSeviyeDurumu"), "Negatif Stok"), (balance - N(parameters, "GuvenliStok") < outgoing, I(parameters, "GuvenliStokDurum"), "Güvenli Stok") }) {
                if (danger && level == 2) throw new CardRuleException(label + " Seviye İşlem Durduruldu: " + group.Key);
                if (danger && level == 1) blockingIssues.Add(label + " Seviye Uyarısı: " + group.Key);
            }
        }
        // Checked issues return the confirmation prompt before the selected animals are validated.
        if (blockingIssues.Count > 0 && !input.ConfirmWarnings) throw new CardRuleException(string.Join("\n", blockingIssues) + "\nDevam etmek için uyarıları onaylayın.");
        var availablePeriods = new List<FarmAnimalPeriod>();
        foreach (var animalId in input.Animals) {
            // Each selected animal is read under lock, and a missing animal or one from another
            // company stops the save.
            var animal = await Raw("animals", animalId, t, ct);
            availablePeriods.Add(new FarmAnimalPeriod(animalId, D(animal, "AlimTarihi"), D(animal, "DogumTarihi"), I(animal, "Durumu"), D(animal, "SonDurumTarihi")));
        }
        // Rounds the header total to the policy's decimal places, or to 2 when there is no policy.
        var total = MaterialVoucherRules.HeaderTotal(prepared.Select(l => l.Amount), policy == null ? 2 : I(policy, "Bicim_GenelToplamlarVirguldenSonrakiBasamak")); values["Tutar"] = total;
        // The header copy gets the total too, so the audit entry shows the saved amount.
        values["SirketKodu"] = context.Company; Stamp(values, input.Id == 0); header["Tutar"] = total;
        var graph = new LotDocumentGraphStore(connection, t, context.Company, timeout, 1);
        var oldMoves = before == null ? new Dictionary<int, Dictionary<string, object?>>() : await graph.Read(before.Stock, ct);
        var lines = prepared.Select(l => {
            var old = oldStocks.GetValueOrDefault(l.Line.Id);
            // A null lot on the posted line keeps the old row's lot, and an explicit 0 drops it.
            var lotId = l.Line.LotId ?? (old == null ? 0 : I(old, "LotId"));
            // The old lot movement is carried over only when the lot stays the same.
            var move = old != null && I(old, "LotId") == lotId ? oldMoves.GetValueOrDefault(I(old, "ID")) : null;
            return new { l.Line, LotId = lotId, Quantity = LotDocumentGraphStore.ReboundQuantity(old, move, l.Main) };
        }).ToArray();
        // Checks each lot once, in ascending lot id order, against all lines that use it.
        foreach (var group in lines.Where(l => l.LotId > 0).GroupBy(l => l.LotId).OrderBy(g => g.Key)) {
            var lot = await LotStore.DocumentCard(connection, t, group.Key, context.Company, timeout, ct) ?? throw new ErpAccessDeniedException();
            // Every line that uses a lot must be for the lot's own material.
            if (group.Any(l => l.Line.MaterialId != I(lot, "MalzemeID"))) throw new ArgumentException("Seçilen lot kalemin malzemesine ait değil. Lot seçimini yenileyin.");
            // Example: an old take of 30 from a lot with a new request of 45 checks only 15
            // against the lot balance.
            var retainedOut = oldMoves.Values.Where(m => I(m, "LOTURUNYERIID") == group.Key).Sum(m => N(m, "ANAMIKTAR"));
            var requested = group.Sum(l => l.Quantity);
            var balanceRows = await Rows(t, "SELECT ISNULL(SUM(ANAMIKTAR*TUR),0) Balance FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE LOTURUNYERIID=@id", ct, ("@id", group.Key));
            // Rebinding a retained row removes its previous outgoing movement.
            // Therefore, only newly requested outgoing volume can create a
            // negative lot balance.
            var newRequested = requested - retainedOut;
            if (newRequested > 0) DocumentLotRules.CheckBalance(N(balanceRows[0], "Balance"), -newRequested);
        }
        if (before is not null) {
            // Old stock rows whose lines keep the same non-zero lot are spared here, so their lot
            // movements remain to be rebound to the new stock rows.
            var retained = prepared.Where(l => l.Line.Id > 0 && oldStocks.TryGetValue(l.Line.Id, out var r) && (l.Line.LotId ?? I(r, "LotId")) == I(r, "LotId") && I(r, "LotId") > 0).Select(l => I(oldStocks[l.Line.Id], "ID")).ToHashSet();
            await graph.Delete(before.Stock.Where(s => !retained.Contains(I(s, "ID"))).ToArray(), ct, true);
        }
        // An insert returns a new header id, which every row written below uses as YemDusumId.
        var id = await Write(t, "CiftlikYemDusumler", "Id", input.Id, values, ct);
        var scope = new ErpNumberScope(context.Company, context.UserId, context.Department,
            1, 25);
        // Reads the numbering series for scope 1 and 25, which matches the voucher type 25 written
        // below. The number is consumed only when a non-empty preview was used.
        var numbers = await ErpNumbering.Read(connection, t, scope, ct, true);
        var selectedNumber = numbers.FirstOrDefault(n => n.Mode == "standard");
        var feedDocumentNo = selectedNumber?.Preview ?? "";
        // One stock voucher per save, dated on the end date, with the feed total as gross, net and
        // currency total at rate 1.
        var movementHeader = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["BolumKodu"] = S(header, "BolumKodu"), ["No"] = feedDocumentNo, ["Tarih"] = end, ["Turu"] = 25, ["Durumu"] = 0, ["YemDusumId"] = id, ["Aciklama"] = "Yem Düşüm Kaydı " + feedNo + " " + S(header, "Aciklama"), ["AmbarId"] = I(header, "AmbarId"), ["BelgeNo"] = "Yem Düşüm", ["Brut"] = total, ["Net"] = total, ["Tutar"] = total, ["DovizGenelToplam"] = total, ["DovizKuru"] = 1m, ["DovizTuru"] = 1, ["MaliyetHesaplandıKapandi"] = true, ["Muhasebelesti"] = false };
        foreach (var f in "UretimId Isk KantarDara KantarTartimId Kdv Masraf MiktarBrutKg MiktarHacimDs MiktarNetKg MuhasebeFisId YazdirlimaSayisi".Split(' ')) movementHeader[f] = 0; movementHeader["Ozelkod"] = "";
        Stamp(movementHeader, true);
        var belgeId = await Write(t, "MalzemeFisleri", "Id", 0, movementHeader, ct);
        if (selectedNumber is not null && feedDocumentNo != "")
            await ErpNumbering.Consume(connection, t, scope, selectedNumber.Mode, selectedNumber.Id, feedDocumentNo, ct);
        foreach (var l in prepared) {
            var old = l.Line.Id > 0 ? oldStocks.GetValueOrDefault(l.Line.Id) : null;
            var lotId = l.Line.LotId ?? (old == null ? 0 : I(old, "LotId")); var detail = new Dictionary<string, object?> { ["YemDusumId"] = id, ["SirketKodu"] = context.Company, ["BolumKodu"] = S(header, "BolumKodu"), ["Tarih"] = end, ["MalzemeId"] = l.Line.MaterialId, ["Miktar"] = l.Line.Quantity, ["Brm"] = l.Unit.Name, ["BrmCarpani"] = l.Unit.Factor, ["BrmSira"] = l.Unit.Sequence, ["AnaMiktari"] = l.Main, ["BrmFiyati"] = l.Line.Price, ["ToplamTutar"] = l.Amount, ["Aciklama"] = l.Line.Description };
            await Write(t, "CiftlikYemDusumDetaylari", "Id", 0, detail, ct);
            // The stock row starts as a copy of the feed line, so both share company, department,
            // date, material, unit and quantities.
            var saveDetail = new Dictionary<string, object?>(detail);
            saveDetail.Remove("ToplamTutar"); saveDetail["Aciklama"] = "Yem Düşüm"; saveDetail["AmbarKodu"] = S(warehouse, "AmbarKodu");
            // GirisCikisKodu -1 makes the row outgoing, so it lowers the balance summed earlier.
            saveDetail["BelgeId"] = belgeId; saveDetail["No"] = feedDocumentNo; saveDetail["Turu"] = 25; saveDetail["GirisCikisKodu"] = -1;
            saveDetail["Brut"] = saveDetail["Net"] = saveDetail["GenelTutar"] = saveDetail["DovizGenelTutar"] = l.Amount; saveDetail["DovizBirimFiyat"] = saveDetail["FifoMaliyeti"] = l.Line.Price; saveDetail["DovizKuru"] = 1m; saveDetail["DovizTuru"] = 1; saveDetail["GizliBelge"] = false; saveDetail["DetayAciklama"] = "";
            foreach (var f in "BedenId CariHesapId CariHesapSubeId EkKdv GenelIsk1 GenelIsk2 GenelIsk3 GenelIskTutar1 GenelIskTutar2 GenelIskTutar3 IrsaliyeId Isk1 Isk1Tutar Isk2 Isk2Tutar Isk3 Isk3Tutar Isk4 Isk4Tutar Isk5 Isk5Tutar Isk6 Isk6Tutar Isk7 Isk7Tutar Isk8 Isk8Tutar IskTutari Kdv Masraf MiktarBrutKg MiktarHacimDs MiktarNetKg NavlunTutari OdemeId PlasiyerId ProjeId".Split(' ')) saveDetail[f] = 0;
            Stamp(saveDetail, true); var detailId = await Write(t, "BelgeDetaylari", "ID", 0, saveDetail, ct);
            if (lotId > 0) {
                // Moves the old lot movement to the new stock row, or creates an outgoing one when
                // the line has no old movement for this lot.
                await graph.RebindOutgoing(old, detailId, belgeId, lotId, saveDetail, ct, true);
            }
        }
        // Old rows are removed only after their replacements exist. Every line and stock row was
        // inserted fresh, so the whole old snapshot goes.
        if (before is not null) await RemoveFeed(t, before, false, ct);
        // Allocations use type 0, the type List sums into YemMaliyeti for each animal.
        foreach (var allocation in FarmRules.Allocate(dateValue, end, total, availablePeriods)) {
            _ = await Write(t, "CiftlikHayvanGiderYansitmalari", "Id", 0, new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["BolumKodu"] = S(header, "BolumKodu"), ["HayvanId"] = allocation.AnimalId, ["HizmetBelgeId"] = 0, ["OtoAciklama"] = $"{allocation.Start:dd.MM.yyyy} - {allocation.End:dd.MM.yyyy} Tarihleri Arası Yem Bedeli", ["Tarih"] = allocation.End, ["YansitmaTuru"] = 0, ["YemDusumId"] = id, ["Tutar"] = allocation.Amount }, ct);
        }
        // Logged with the merged header, so the entry shows the effective values, not just the
        // posted ones.
        await Audit(t, "feed", id, header, input.Id == 0 ? "Ekle" : "Düzenle", ct);
        return new { id };
    }
}
