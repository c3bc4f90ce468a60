/*
 * Imports a PDM XML bill of materials into a product tree in two passes over the same code. A
 * preview run parses the XML, matches each child node to a material by name and returns the rows
 * with a protected, 30-minute ticket. An execute run checks that ticket, rebuilds the plan and
 * compares its hash with the preview's, then writes the tree header, one detail per node,
 * operations, images and materials it has to create. Both runs use one serializable transaction
 * whose locked reads keep the planned rows unchanged until commit. Repeated execution with the
 * same ticket is detected through a hashed nonce held in an app lock and written to the log.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.DataProtection;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
internal sealed class PdmImportStore
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The connection, context, command timeout and data protector are supplied by the caller, and
    /// every query below runs on that connection inside the transaction opened in Run.
    /// </summary>
    SqlConnection db; PdmImportContext c; int timeout; IDataProtector tokens;
    const string MaterialFields = "MalzemeId,SirketKodu,Kodu,Adi,Adi2,Brm1,Turu,Aktif,BolumKodu,YetkiKodu";
    public PdmImportStore(SqlConnection connection, PdmImportContext context, int timeout, IDataProtector protector) { db = connection; c = context; this.timeout = timeout; tokens = protector; }
    static string S(Dictionary<string, object> row, string key) => OrderImportService.Text(row, key);
    static int I(Dictionary<string, object> row, string key) => OrderImportService.Int(row, key);
    /// <summary>
    /// Serializes the value with web JSON defaults and returns its SHA-256 digest as 64 uppercase
    /// hex characters, so any change to a serialized field changes the result.
    /// </summary>
    static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json)));
    Task<List<Dictionary<string, object>>> Read(SqlTransaction t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(db, t, sql, timeout, ct, args);
    bool Allowed(Dictionary<string, object> row) => OrderImportService.Allowed(row, c.Access);
    /// <summary>
    /// Projects each node for display, writing decimals through Exact; without a mapping every row
    /// gets a null MaterialId and an empty State.
    /// </summary>
    internal static IEnumerable<object> View(PdmImportDocument document, Func<PdmImportNode, (int? Target, string State)>? mapping = null) => document.Nodes.Select(n => { var match = mapping?.Invoke(n) ?? (null, ""); return new {n.Row,n.ParentRow,n.Name,n.PartName,n.Material,Quantity=Exact(n.Quantity),WeightKg=Exact(n.WeightKg),Length=Exact(n.Length),Thickness=Exact(n.Thickness),n.Dimensions,n.Assembly,Operations=PdmImportRules.SavedOperations(n).Select(o => new {o.Order,o.Name,Minutes=Exact(o.Minutes)}),MaterialId=match.Target,State=match.State}; });
    Dictionary<string, byte[]> Images(PdmImportCommand i)
    {
        // The size limit is checked even when ImportImages is false; 29,360,128 bytes is 28 × 1024
        // × 1024, and null image contents count as zero bytes.
        if (i.Images?.Length > 2000 || i.Xml.Length + (i.Images?.Sum(f => f?.Content?.Length ?? 0L) ?? 0) > 29_360_128L) throw new ArgumentException("PDM XML ve görsellerinin toplamı 28 MB sınırını aşıyor.");
        // Keys are compared case-insensitively, which is what lets SaveImages find "part.JPG" when
        // it looks up "part.jpg".
        var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (!i.ImportImages) return result;
        // Each file must be non-null and a .jpg after name normalisation, and two names that
        // differ only in case count as duplicates and are rejected.
        foreach (var file in i.Images ?? []) { if (file == null) throw new ArgumentException("PDM görseli geçersiz."); var name = MaterialFileRules.FileName(file.Name); if (!name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("PDM resimleri kaynak gibi JPG dosyası olmalıdır."); if (!result.TryAdd(name, MaterialFileRules.Decode("gallery", file.Content, name))) throw new ArgumentException("Aynı adlı birden fazla PDM resmi seçildi."); }
        return result;
    }
    async Task<PdmImportPlan> Plan(PdmImportCommand input, SqlTransaction t, CancellationToken ct)
    {
        // Also takes the row locks that Run relies on, and produces a stamp that changes when any
        // row it read changes.
        if (input.MaterialId <= 0 || input.WarehouseId <= 0) throw new ArgumentException("Ana Ürün Mamül ve Ambar seçin.");
        // A user with restricted access must have the context's own department among the allowed
        // ones.
        if (!c.Access.Unrestricted && !c.Access.Departments.Contains(c.Department)) throw new ErpAccessDeniedException();
        var document = PdmImportRules.Parse(input.Xml, OrderImportService.Now);
        // A main material that is missing, inactive, of another type or of another company is
        // reported as access denied, the same way as a forbidden one.
        var main = (await Read(t, "SELECT MalzemeId,SirketKodu,Kodu,Adi,Adi2,Brm1,Turu,Aktif,BolumKodu,YetkiKodu FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company AND Aktif=1 AND Turu IN(0,2,3)", ct, ("@id", input.MaterialId), ("@company", c.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var warehouse = (await Read(t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", input.WarehouseId), ("@company", c.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!Allowed(main) || !Allowed(warehouse)) throw new ErpAccessDeniedException();
        var matches = new List<PdmImportMatch>();
        // Node 0 is the root and stands for the chosen main material, so only the child nodes are
        // matched.
        foreach (var node in document.Nodes.Skip(1))
        {
            var rows = await Read(t, "SELECT MalzemeId,SirketKodu,Kodu,Adi,Adi2,Brm1,Turu,Aktif,BolumKodu,YetkiKodu FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Adi=@name ORDER BY MalzemeId", ct, ("@company", c.Company), ("@name", PdmImportRules.MaterialName(node)));
            // The lowest MalzemeId with the node's material name wins; no row leaves the match
            // null, and a matched row the user may not access stops the whole plan.
            var material = rows.FirstOrDefault(); if (material != null && !Allowed(material)) throw new ErpAccessDeniedException(); matches.Add(new PdmImportMatch(node, material));
        }
        var operations = new List<Dictionary<string, object>>();
        // Only operations that already exist are read here; the ones that are missing are created
        // later by SaveOperations.
        if (input.ImportOperations)
            foreach (var name in document.Nodes.SelectMany(PdmImportRules.SavedOperations).Select(o => o.Name).Distinct())
            {
                var rows = await Read(t, "SELECT * FROM dbo.UretimOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Adi=@name ORDER BY Id", ct, ("@company", c.Company), ("@name", name)); var operation = rows.FirstOrDefault();
                if (operation != null) { if (!Allowed(operation)) throw new ErpAccessDeniedException(); operations.Add(operation); }
            }
        var images = new List<Dictionary<string, object>>();
        if (input.ImportImages)
        {
            // Unmatched nodes have no material yet and so no image rows; the main material is
            // always included.
            IEnumerable<int> ids = matches.Where(m => m.Material != null).Select(m => I(m.Material!, "MalzemeId")).Append(input.MaterialId).Distinct();
            // The per-slot image hashes are read only so that the plan stamp changes when an image
            // is replaced between preview and execute; company rows sort before shared rows with
            // no company.
            var found = await Read(t, $"SELECT r.ID,r.MalzemeId,r.SirketKodu,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),r.img1)),2) Slot1Version,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),r.img2)),2) Slot2Version,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),r.img3)),2) Slot3Version FROM dbo.MalzemeResimleri r WITH(UPDLOCK,HOLDLOCK) WHERE r.MalzemeId IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND (r.SirketKodu=@company OR r.SirketKodu IS NULL OR r.SirketKodu=N'') ORDER BY r.MalzemeId,CASE WHEN r.SirketKodu=@company THEN 0 ELSE 1 END,r.ID", ct, ("@ids", SqlXmlList.Serialize(ids)), ("@company", c.Company));
            images = found;
        }
        // The stamp covers the context, parsed document, locked rows and image versions, so
        // execute rejects the run if any of them differ from the preview.
        return new(document, main, warehouse, [.. matches], operations, images, Hash(new { c, document, main, warehouse, matches, operations, images }));
    }
    internal async Task<object> Run(PdmImportCommand input, bool execute, CancellationToken ct, Func<CancellationToken, Task>? reauthorize = null)
    {
        ArgumentNullException.ThrowIfNull(input); ArgumentNullException.ThrowIfNull(input.Xml); var images = Images(input);
        // Decoded image bytes are part of the hash only when ImportImages is true, because Images
        // returns an empty dictionary otherwise.
        var inputHash = Hash(new { input.Xml, input.MaterialId, input.WarehouseId, input.CreateMaterials, input.ImportOperations, input.ImportImages, images });
        PdmImportTicket? ticket = null;
        if (execute)
        {
            // Execute needs the preview's scope and an explicit confirmation before the ticket is
            // read.
            if (input.Scope != c.Scope || !input.Confirmed) throw new ErpAccessDeniedException();
            // A ticket that fails to unprotect or deserialize is reported as a stale preview with
            // status 409.
            try { ticket = JsonSerializer.Deserialize<PdmImportTicket>(tokens.Unprotect(input.Version), Json); } catch (Exception ex) when (ex is CryptographicException or JsonException or ArgumentException) { throw new CardRuleException("PDM önizlemesi geçersiz. Yeniden önizleyin.", 409); }
            // The ticket must belong to the same scope and the same input hash, and it must not be
            // older than the 30 minutes set at preview.
            if (ticket == null || ticket.Scope != c.Scope || ticket.Input != inputHash || ticket.Expires < DateTime.UtcNow) throw new CardRuleException("PDM verisi veya kullanıcı/şirket kapsamı değişti. Yeniden önizleyin.", 409);
        }
        // The transaction is disposed in finally, so an exception anywhere before a commit rolls
        // back every write below.
        var transaction = (SqlTransaction)await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            if (execute)
            {
                var token = Hash(ticket!.Nonce);
                // The lock is owned by the transaction and released at commit or rollback; a
                // negative result means it was not granted within 10 seconds.
                var gateCommand = new SqlCommand("DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=10000; SELECT @result", db, transaction) { CommandTimeout = timeout };
                using (gateCommand)
                {
                    gateCommand.Parameters.AddWithValue("@key", "WebApp:PDM:" + token);
                    if (Convert.ToInt32(await gateCommand.ExecuteScalarAsync(ct)) < 0) throw new CardRuleException("Bu PDM aktarımı başka istekte sürüyor.", 409);
                }
                var replay = await Read(transaction, "SELECT KayitId id FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND Header=N'Web App · PDM XML aktarımı' AND CHARINDEX(@token,Details)>0", ct, ("@company", c.Company), ("@user", c.UserId), ("@token", token));
                // A replay commits without writing and returns the earlier tree id.
                if (replay.Count > 0) { await transaction.CommitAsync(ct); return new { id = I(replay[0], "id"), replay = true, message = "Bu PDM aktarımı daha önce kaydedildi; tekrar kayıt oluşturulmadı." }; }
            }
            var plan = await Plan(input, transaction, ct);
            var missing = plan.Matches.Where(m => m.Material == null).ToArray();
            // Preview example: 5 nodes with 2 unmatched and CreateMaterials false gives canExecute
            // false and the message "4 ... ; 2 ...". Row 1 maps to the main material as "Ana
            // Ürün"; other rows show the matched id or a state saying a material will be created
            // or is missing.
            if (!execute) { ticket = new(c.Scope, inputHash, plan.Stamp, Guid.NewGuid().ToString("N"), DateTime.UtcNow.AddMinutes(30)); var value = tokens.Protect(JsonSerializer.Serialize(ticket, Json)); await transaction.CommitAsync(ct); return new { scopeVersion = c.Scope, version = value, date = plan.Document.Date, canExecute = plan.Document.Nodes.Length > 1 && (input.CreateMaterials || missing.Length == 0), missingCount = missing.Length, rows = View(plan.Document, n => n.Row == 1 ? (input.MaterialId, "Ana Ürün") : ((int?, string))(plan.Matches.First(m => m.Node.Row == n.Row).Material is { } found ? I(found, "MalzemeId") : null, plan.Matches.First(m => m.Node.Row == n.Row).Material != null ? "Eşleşti" : input.CreateMaterials ? "Yeni malzeme açılacak" : "Malzeme bulunamadı")), message = $"{plan.Document.Nodes.Length - 1} ürün ağacı kalemi; {missing.Length} malzeme bulunamadı." }; }
            // The rebuilt plan must hash exactly like the preview's plan stored in the ticket.
            if (plan.Stamp != ticket!.Plan) throw new CardRuleException("PDM malzeme, operasyon, resim veya kapsam bilgileri değişti. Yeniden önizleyin.", 409);
            if (plan.Document.Nodes.Length < 2) throw new ArgumentException("PDM ana ürününde aktarılacak alt ürün bulunmuyor.");
            if (missing.Length > 0 && !input.CreateMaterials) throw new CardRuleException("Bulunamayan malzemeler var. Malzemeleri tanımlayın veya Bulunmayan Malzemeleri Aç seçeneğini kullanın.", 409);
            var root = plan.Document.Nodes[0]; var unit = MainUnit(plan.Main);
            var userLogin = c.LoginName + " · Web App"; var userName = c.UserName + " · Web App";
            // The insert-time user fields are given here, so Write's defaults do not replace them.
            var tree = await Write(transaction, "UrunAgaclari", "Id", 0, new Dictionary<string, object?> { ["Aktif"] = true, ["BolumKodu"] = c.Department, ["SirketKodu"] = c.Company, ["Taslak"] = false, ["Tarih"] = plan.Document.Date, ["AnaMalzemeId"] = input.MaterialId, ["AmbarId"] = input.WarehouseId, ["Adi"] = root.Name, ["Aciklama"] = root.PartName, ["AgacTipi"] = 0, ["Oncelik"] = 0, ["Miktar"] = 1m, ["AnaMiktar"] = 1m, ["BirimCarpan"] = unit.Factor, ["BirimSira"] = unit.Sequence, ["Birim"] = unit.Name, ["BaslangicTarihi"] = plan.Document.Date, ["Ekleyen"] = userLogin, ["EkleyenAdiSoyadi"] = userName, ["EklemeTarihi"] = OrderImportService.Now }, ct);
            // The number depends on the generated id, so it is written in a second update; for
            // example id 512 becomes "Pdm-512".
            await Write(transaction, "UrunAgaclari", "Id", tree, new Dictionary<string, object?> { ["No"] = "Pdm-" + tree }, ct);
            if (input.ImportImages) await SaveImages(transaction, input.MaterialId, root.Name, images, ct);
            // Maps a node's Row to the detail id created for it, so that children can point to
            // their parent.
            var details = new Dictionary<int, int>();
            foreach (var match in plan.Matches)
            {
                var node = match.Node;
                // Each node is looked up again by name, so two nodes with the same new name share
                // the material created for the first one.
                var material = await Material(transaction, node, input.CreateMaterials, ct); var material_id = I(material, "MalzemeId"); var materialUnit = MainUnit(material);
                if (input.ImportImages) await SaveImages(transaction, material_id, node.Name, images, ct);
                // Children of the root get parent 0; any other parent must have been written
                // earlier in the loop, or the dictionary lookup throws. An assembly node is
                // supplied by a work order (1), any other node from stock (0), with gross and net
                // quantity equal and no scrap.
                int detail = await Write(transaction, "UrunAgaciDetaylari", "Id", 0, new Dictionary<string, object?> { ["AgacId"] = tree, ["UstAgacDetayId"] = node.ParentRow == 1 ? 0 : details[node.ParentRow], ["UstMalzemeId"] = 0, ["HizmetKalemi"] = false, ["KarsilamaSekli"] = node.Assembly != false ? 1 : 0, ["KarsilamaSekliYazi"] = node.Assembly ? "Üretimden İş Emri İle" : "Stoktan", ["MalzemeId"] = material_id, ["Aciklama"] = PdmImportRules.DimensionDescription(node), ["BrutMiktar"] = node.Quantity, ["NetMiktar"] = node.Quantity, ["FireMiktar"] = 0m, ["BrmCarpan"] = materialUnit.Factor, ["BrmSira"] = materialUnit.Sequence, ["Brm"] = materialUnit.Name }, ct);
                details[node.Row] = detail;
                if (input.ImportOperations) await SaveOperations(transaction, tree, detail, node, ct);
            }
            // Root operations are linked to the tree with detail id 0 after all details exist.
            if (input.ImportOperations) await SaveOperations(transaction, tree, 0, root, ct);
            // The nonce hash in the details is what the replay check matches on a later execute.
            await ErpBusinessLog.Write(db, transaction, timeout, c.Company, c.UserId, c.UserName, 40, 1, tree, "PDM XML aktarımı", true, ct, false, null, $"Ürün ağacı: Pdm-{tree} · Kalem: {details.Count} · Aktarım: {Hash(ticket!.Nonce)}");
            // Runs before commit, so if the caller's reauthorization fails the whole import rolls
            // back.
            if (reauthorize != null) await reauthorize(ct);
            await transaction.CommitAsync(ct); return new { id = tree, no = "Pdm-" + tree, message = $"Pdm-{tree} ürün ağacı kaydedildi; {details.Count} kalem aktarıldı." };
        }
        finally { transaction.Dispose(); }
    }
    /// <summary>
    /// Invariant culture keeps the dot separator and the stored scale, for example 2.50m gives
    /// "2.50".
    /// </summary>
    static string Exact(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Resolves the main unit from a one-unit invoice line built from the material's id and Brm1.
    /// </summary>
    static InvoiceUnit MainUnit(Dictionary<string, object> material) => InvoiceUnits.Resolve(material, new InvoiceLineInput(0, I(material, "MalzemeId"), S(material, "Brm1"), 1, 0, 0, [], "", 1, 1, null, null, null, 0, null, null, null, null, null, null, null, null, null));
    /// <summary>
    /// An id of 0 inserts a row and any other id updates that row; the audit defaults are added to
    /// the caller's own dictionary.
    /// </summary>
    async Task<int> Write(SqlTransaction t, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(db, t, table, timeout, ct);
        var defaults = id == 0
            ? new Dictionary<string, object?> { ["EkleyenKullaniciId"] = c.UserId, ["EkleyenKullaniciAdiSoyadi"] = c.UserName + " · Web App", ["EklemeZamani"] = OrderImportService.Now, ["Ekleyen"] = c.LoginName + " · Web App", ["EkleyenAdiSoyadi"] = c.UserName + " · Web App", ["EkleyenKullanici"] = c.UserName + " · Web App", ["EklemeTarihi"] = OrderImportService.Now }
            : new Dictionary<string, object?> { ["DuzeltenKullaniciId"] = c.UserId, ["DuzeltenKullaniciAdiSoyadi"] = c.UserName + " · Web App", ["DuzeltmeZamani"] = OrderImportService.Now, ["Degistiren"] = c.LoginName + " · Web App", ["DegistirenAdiSoyadi"] = c.UserName + " · Web App", ["DegistirmeTarihi"] = OrderImportService.Now };
        // A default is added only when the key is absent and the table has that column, so
        // explicit values take priority.
        foreach (var item in defaults) if (!values.ContainsKey(item.Key) && schema.Any(column => Convert.ToString(column["name"]) == item.Key)) values[item.Key] = item.Value;
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(db, t, table, key, id, values, timeout, ct);
    }
    async Task<Dictionary<string, object>> Material(SqlTransaction t, PdmImportNode node, bool create, CancellationToken ct)
    {
        var name = PdmImportRules.MaterialName(node);
        var description = PdmImportRules.DimensionDescription(node);
        // For an existing material only its secondary name is overwritten with the dimension text.
        var rows = await Read(t, "SELECT MalzemeId,SirketKodu,Kodu,Adi,Adi2,Brm1,Turu,Aktif,BolumKodu,YetkiKodu FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Adi=@name ORDER BY MalzemeId", ct, ("@company", c.Company), ("@name", name));
        if (rows.FirstOrDefault() is { } material)
        {
            if (!Allowed(material)) throw new ErpAccessDeniedException();
            await Write(t, "Malzemeler", "MalzemeId", I(material, "MalzemeId"), new Dictionary<string, object?> { ["Adi2"] = description }, ct); return material;
        }
        if (!create) throw new CardRuleException("PDM malzemesi bulunamadı: " + name, 409);
        // A new card starts with an empty code, type 0 and "PdmXml" as its first special code; the
        // code is set after insert, once the id is known.
        var values = new Dictionary<string, object?> { ["SirketKodu"] = c.Company, ["Turu"] = 0, ["Kodu"] = "", ["Adi"] = name, ["Adi2"] = description, ["Brm1NetKg"] = 0m, ["Brm1BrutKg"] = 0m, ["Aktif"] = true, ["Brm1Hacim"] = 0m, ["Brm1"] = "", ["Brm2"] = "", ["Brm2Carpan"] = 1m, ["Brm2Bolen"] = 1m, ["Brm2BrutKg"] = 0m, ["Brm2Hacim"] = 0m, ["Brm2NetKg"] = 0m, ["Brm3"] = "", ["Brm3Carpan"] = 1m, ["Brm3BrutKg"] = 0m, ["Brm3Hacim"] = 0m, ["Brm3NetKg"] = 0m, ["Brm4"] = "", ["Brm4Carpan"] = 1m, ["Brm4BrutKg"] = 0m, ["Brm4Hacim"] = 0m, ["Brm4NetKg"] = 0m, ["StokDurmaGunSayisi"] = 0, ["Ozelkod1"] = "PdmXml", ["Ozelkod2"] = "", ["Kategorikodu"] = "", ["AltKategorikodu"] = "", ["GrupKodu"] = "", ["Kdv"] = 0m
        };
        var id = await Write(t, "Malzemeler", "MalzemeId", 0, values, ct); var code = "Pdm-" + id;
        // Stops when another material in the company already uses the generated "Pdm-{id}" code.
        var existingCode = await Read(t, "SELECT MalzemeId FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE Kodu=@code AND SirketKodu=@company AND MalzemeId<>@id", ct, ("@code", code), ("@company", c.Company), ("@id", id)); if (existingCode.Count > 0) throw new CardRuleException("PDM tarafından üretilecek malzeme kodu zaten kullanılıyor: " + code, 409);
        await Write(t, "Malzemeler", "MalzemeId", id, new Dictionary<string, object?> { ["Kodu"] = code }, ct); values["MalzemeId"] = id; values["Kodu"] = code;
        // The returned dictionary holds the inserted values, the audit defaults added by Write,
        // the new id and the code, and it stands in for the row read from the database.
        await ErpBusinessLog.Write(db, t, timeout, c.Company, c.UserId, c.UserName, 1, 1, id, "PDM malzeme kartı", true, ct); return values;
    }
    async Task SaveOperations(SqlTransaction t, int tree, int detail, PdmImportNode node, CancellationToken ct)
    {
        foreach (var operation in PdmImportRules.SavedOperations(node))
        {
            // The lowest Id with the same name is reused; a forbidden match stops the import.
            var found = await Read(t, "SELECT * FROM dbo.UretimOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Adi=@name ORDER BY Id", ct, ("@company", c.Company), ("@name", operation.Name)); var existing = found.FirstOrDefault();
            int operationId;
            if (existing != null) { if (!Allowed(existing)) throw new ErpAccessDeniedException(); operationId = I(existing, "Id"); }
            else
            {
                // A missing operation is created as an active production operation with zero
                // per-minute costs and numbered "Pdm-{id}" in the next write.
                operationId = await Write(t, "UretimOperasyonlari", "Id", 0, new Dictionary<string, object?> { ["Adi"] = operation.Name, ["Aciklama"] = operation.Name, ["SirketKodu"] = c.Company, ["BolumKodu"] = c.Department, ["Aktif"] = true, ["MakineTezgahIsDagilimTipi"] = 1, ["DkBasiMaliyet"] = 0m, ["DkBasiMaliyetHazirlik"] = 0m, ["OperasyonTipi"] = 0, ["OperasyonTipiYazi"] = "Üretim" }, ct);
                await Write(t, "UretimOperasyonlari", "Id", operationId, new Dictionary<string, object?> { ["No"] = "Pdm-" + operationId }, ct);
                await ErpBusinessLog.Write(db, t, timeout, c.Company, c.UserId, c.UserName, 5, 8, operationId, "PDM operasyon tanımı", true, ct);
            }
            // Links the operation to the tree and detail (0 for the root), with the node's minutes
            // as unit time and its order as sequence.
            await Write(t, "UrunAgacOperasyonlari", "Id", 0, new Dictionary<string, object?> { ["Agacıd"] = tree, ["OperasyonId"] = operationId, ["AgacDetayId"] = detail, ["HazirlikSuresiDk"] = 0m, ["BirimIslemSuresiDk"] = operation.Minutes, ["OzelMakine"] = false, ["SiraNo"] = operation.Order, ["UstId"] = 0 }, ct);
        }
    }
    async Task SaveImages(SqlTransaction t, int material, string part, Dictionary<string, byte[]> images, CancellationToken ct)
    {
        // For part "Bracket" it looks up Bracket.jpg and Bracket_0.jpg through Bracket_3.jpg,
        // ignoring case; each image found is added to the gallery.
        foreach (var suffix in new[] { "", "_0", "_1", "_2", "_3" })
            if (images.TryGetValue(part + suffix + ".jpg", out var bytes))
            {
                await Write(t, "MalzemeResimleriGaleri", "ID", 0, new Dictionary<string, object?> { ["img1"] = bytes, ["MalzemeId"] = material, ["SirketKodu"] = c.Company, ["GrupAdi"] = "" }, ct);
                // Only the unsuffixed and "_0" images replace the card's main picture; when both
                // are present, "_0" is written last and remains.
                if (suffix is "" or "_0")
                {
                    // Updates the company's own row first, then a shared row with an empty or null
                    // company, and inserts one only when neither exists.
                    var existing = await Read(t, "SELECT r.ID,r.SirketKodu FROM dbo.MalzemeResimleri r WITH(UPDLOCK,HOLDLOCK) WHERE r.MalzemeId=@id AND (r.SirketKodu=@company OR r.SirketKodu IS NULL OR r.SirketKodu=N'') ORDER BY CASE WHEN r.SirketKodu=@company THEN 0 ELSE 1 END,r.ID", ct, ("@id", material), ("@company", c.Company));
                    var owned = new Dictionary<string, object?> { ["img1"] = bytes };
                    // Only a new row gets the material and company; an existing row keeps its
                    // ownership.
                    if (existing.Count == 0) { owned["MalzemeId"] = material; owned["SirketKodu"] = c.Company; }
                    await Write(t, "MalzemeResimleri", "ID", existing.Count > 0 ? I(existing[0], "ID") : 0, owned, ct);
                }
            }
    }
}
