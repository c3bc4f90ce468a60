/*
 * Plans and writes Medica treatment invoices and collection receipts into the ERP tables of the
 * actor's company, using one planning routine for every stage. Preview runs Plan in a serializable
 * transaction and returns a view together with a data-protected ticket. The ticket holds the
 * document, the options, the plan version, the hashed authority, a two-hour expiry and a nonce.
 * Refresh and Edit reopen the ticket, plan again and issue a new ticket. Execute reopens the
 * ticket, takes a per-company application lock and rejects replays and stale plans. It then
 * inserts any missing cards, writes the record graph, consumes the number and writes the logs.
 */
namespace Allevik.Platform.Server;

using System.Globalization;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.DataProtection;
using Allevik.Platform.Application;
using Allevik.Platform.Application.Medica;

/// <summary>
/// The connection must already be open, because transactions are begun on it directly. Every
/// command receives timeout, and protector both seals tickets in View and opens them in Open.
/// </summary>
sealed class MedicaStore(SqlConnection db, IntegrationExportContext authority, int timeout,
    IDataProtector protector)
{
    IntegrationImportContext Actor => authority.Actor;
    /// <summary>
    /// A hash of the export context, stored in each ticket and compared in Open, so a ticket
    /// reopens only under a context that hashes to the same value.
    /// </summary>
    string Authority => IntegrationRecordValues.Hash(authority);
    static string S(IReadOnlyDictionary<string, object?> r, string k) => IntegrationRecordValues.S(r, k);
    static decimal N(IReadOnlyDictionary<string, object?> r, string k) => IntegrationRecordValues.N(r, k);
    Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction tx, CancellationToken ct,
        params (string, object?)[] args) => SqlRowReader.Read(db, tx, sql, timeout, ct, args);
    /// <summary>
    /// Throws access denied unless the row has the actor's company and passes export-scope
    /// visibility. Because &amp;&amp; binds tighter than ||, the Turu check against hidden types
    /// applies only when customer is true and the actor's access is restricted.
    /// </summary>
    void Demand(IReadOnlyDictionary<string, object?> row, bool customer = false)
    {
        if (S(row, "SirketKodu") != Actor.Company ||
            !IntegrationExportScope.Visible(row, Actor.Access, authority.AllowHidden) ||
            customer && !Actor.Access.Unrestricted &&
                Actor.Access.HiddenTypes.Contains((short)N(row, "Turu")))
            throw new ErpAccessDeniedException();
    }
    async Task<Dictionary<string, object?>?> Find(string table, string key, string predicate,
        SqlTransaction tx, CancellationToken ct, params (string, object?)[] args)
    {
        var rows = await Rows($"SELECT TOP(1) * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ({predicate}) ORDER BY [{key}]",
            tx, ct, args.Append(("@company", Actor.Company)).ToArray());
        // TOP(1) returns at most one row, so SingleOrDefault only ever yields that row or null.
        var row = rows.SingleOrDefault();
        // A missing row returns null rather than a denial. A row from Cariler also gets the
        // customer-type check.
        if (row is not null) Demand(row, table == "Cariler");
        return row;
    }
    /// <summary>
    /// An id of zero or less means nothing was selected and gives null. A positive id that is not
    /// found under the company filter throws access denied, so a nonexistent id and another
    /// company's id are treated the same way.
    /// </summary>
    async Task<Dictionary<string, object?>?> Account(string table, string key, int id,
        SqlTransaction tx, CancellationToken ct)
    {
        if (id <= 0) return null;
        var row = await Find(table, key, $"[{key}]=@id", tx, ct, ("@id", id));
        return row ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Builds a new actor each time it is read, stamped with OrderImportService.Now and the label
    /// from WebAppAudit.UserLabel.
    /// </summary>
    ImportedRecordActor RecordActor => new(Actor.Company, Actor.Department, Actor.UserId,
        WebAppAudit.UserLabel(Actor.UserName), OrderImportService.Now);
    MedicaSnapshot Open(string ticket)
    {
        try
        {
            var snapshot = JsonSerializer.Deserialize<MedicaSnapshot>(
                protector.Unprotect(ticket));
            // A ticket issued under a different authority hash, or whose Unix-second expiry has
            // passed, gets a 409 asking for a reload. This exception is not swallowed below,
            // because that filter only matches cryptographic and JSON failures.
            if (snapshot?.Authority != Authority || snapshot.Expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                throw new CardRuleException("Medica listesini yeniden yükleyin; kullanıcı/şirket kapsamı veya süre değişti.", 409, null);
            return snapshot;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            throw new CardRuleException("Medica onayı geçersiz; yeniden listeleyin.", 409, null);
        }
    }
    /// <summary>
    /// Flattens the plan for the client. When the record already exists, the number and amount come
    /// from the first row of Existing, which is the stored header, instead of from the plan.
    /// </summary>
    object View(MedicaSnapshot snapshot, MedicaPlan plan)
    {
        var doc = snapshot.Document;
        var existing = plan.State.Existing.FirstOrDefault();
        var exists = existing is not null;
        return new
        {
            Nonce = snapshot.Nonce,
            ExternalId = doc.Treatment?.Id.ToString(CultureInfo.InvariantCulture) ?? doc.Collection?.Id.ToString(CultureInfo.InvariantCulture) ?? "0",
            Reference = doc.Reference, RecordNumber = exists ? S(existing!, "No") : plan.Number,
            doc.Date, doc.Kind, doc.Payment, doc.Refund, doc.CustomerCode,
            CustomerName = plan.State.Customer?["Adi"] ?? plan.NewCustomer?["Adi"],
            doc.SalesCode,
            SalesName = plan.State.Sales?["Adi"] ?? plan.NewSales?["Adi"],
            MaterialName = plan.State.Material?["Adi"] ?? plan.NewMaterial?["Adi"],
            Currency = plan.Price?.Currency ?? (doc.Collection is null ? 1 : MedicaNativeRules.DovizTuruGetir(doc.Collection.Currency?.IsoCode)),
            ExchangeRate = (plan.Price?.Rate ?? (doc.Collection is null ? 1 : MedicaCollectionRules.Money(doc).Rate)).ToString(CultureInfo.InvariantCulture),
            Amount = (exists ? N(existing!, doc.Mode == 0 ? "GenelToplam" : doc.Kind == "cash" ? "Toplam" : "Tutar") : N(plan.Graph?.Records[0].Values!, doc.Kind == "cash" ? "Toplam" : doc.Mode == 0 ? "GenelToplam" : "Tutar")).ToString(CultureInfo.InvariantCulture),
            Hidden = snapshot.Options.Hidden, ERPRecordExists = exists, Errors = plan.Errors, Warnings = plan.Warnings,
            Status = exists ? "ERP’de kayıtlı" : plan.Errors.Length == 0 ? "Kayıt edilecek" : "Kontrol gerekiyor",
            Canwrite = !exists && plan.Errors.Length == 0, LineDescription = ErpImportPresentation.Value(doc.Mode == 0 ? plan.Price?.Line : doc.Collection),
            State = protector.Protect(System.Text.Json.JsonSerializer.Serialize(snapshot))
        };
    }
    internal async Task<object> Preview(MedicaDocument d, MedicaOptions o, CancellationToken ct)
    {
        // Serializable isolation plus the locking reads keep every looked-up row stable while
        // planning. The commit then ends the transaction and releases those locks.
        using var tx = db.BeginTransaction(IsolationLevel.Serializable);
        var plan = await Plan(d, o, tx, ct);
        // The expiry is two hours ahead in Unix seconds. The nonce is a 32-character hex GUID,
        // which Execute uses as its replay token.
        var snapshot = new MedicaSnapshot(d, o, plan.Version, Authority, DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds(), Guid.NewGuid().ToString("N"));
        await tx.CommitAsync(ct);
        return View(snapshot, plan);
    }
    internal async Task<object> Refresh(MedicaExecute input,
        Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        var snapshot = Open(input.Ticket);
        using var tx = db.BeginTransaction(IsolationLevel.Serializable);
        var plan = await Plan(snapshot.Document, snapshot.Options, tx, ct);
        // Only the version changes. The nonce and expiry are kept, so a refresh does not extend
        // the ticket's life, and a ticket that has already been executed is still detected as a
        // replay.
        snapshot = snapshot with { State = plan.Version };
        // Authorization is checked again after planning but before commit. If it throws, the
        // uncommitted transaction is disposed and rolled back.
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return View(snapshot, plan);
    }
    internal async Task<object> Edit(MedicaEdit input, Func<CancellationToken, Task> reauthorize,
        CancellationToken ct)
    {
        var snapshot = Open(input.Ticket);
        // Null means no value was sent. An empty string is different: below, it clears the manual
        // number and returns to automatic numbering.
        if (input.RecordNumber is null) throw new ArgumentException("Medica kayıt numarası geçersiz.");
        using var tx = db.BeginTransaction(IsolationLevel.Serializable);
        var old = await Plan(snapshot.Document, snapshot.Options, tx, ct);
        // A number can be edited only on a plan that still matches the ticket and has not been
        // written yet; otherwise the client must refresh.
        if (old.State.Existing.Count > 0 || old.Version != snapshot.State)
            throw new CardRuleException("Medica eşlemeleri değişti; listeyi yenileyin.", 409, null);
        // Entering the number already planned, including the next automatic number, changes
        // nothing, and the ticket is reissued as it is.
        if (input.RecordNumber == old.Number)
        {
            await reauthorize(ct);
            await tx.CommitAsync(ct);
            return View(snapshot, old);
        }
        // For example, "" sets ManualNumber to null, so Plan reads the numbering template. "A-12"
        // makes Plan check that no root document already has No A-12 with the same Turu.
        var document = snapshot.Document with { ManualNumber = input.RecordNumber == "" ? null : input.RecordNumber };
        var plan = await Plan(document, snapshot.Options, tx, ct);
        snapshot = snapshot with { Document = document, State = plan.Version };
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return View(snapshot, plan);
    }
    internal async Task<object> Execute(MedicaExecute input,
        Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        var snapshot = Open(input.Ticket);
        var doc = snapshot.Document;
        using var tx = db.BeginTransaction(IsolationLevel.Serializable);
        // sp_getapplock in Transaction mode holds an exclusive per-company lock until commit or
        // rollback, waiting up to 15000 ms. A negative result means the lock was not granted, so
        // only one Medica write per company proceeds at a time.
        var locks = await Rows("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;SELECT @r result",
            tx, ct, ("@resource", "Web App:Medica:" + Actor.Company));
        if (N(locks.Single(), "result") < 0)
            throw new CardRuleException("Başka bir Medica aktarımı sürüyor. Yeniden deneyin.", 409);
        // Inserts a planned card and returns a copy of its values with the new key set, so the
        // graph builders can read the real id.
        async Task<Dictionary<string, object?>> Added(string table, string key,
            Dictionary<string, object?> values, int? type)
        {
            var id = await ErpImportedCardStore.Insert(db, tx, table, key, values,
                Actor.Company, Actor.UserId, Actor.UserName, timeout, ct, type, null);
            return new Dictionary<string, object?>(values) { [key] = id };
        }
        // The same token is appended to the business-log detail written below. Finding it here for
        // the same user and company returns AlreadyExisted before any planning, so resubmitting a
        // ticket writes nothing twice.
        var token = "Medica:" + snapshot.Nonce;
        var already = await Rows("SELECT TOP(1) KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND Header LIKE N'Web App%' AND CHARINDEX(@nonce,Details)>0",
            tx, ct, ("@company", Actor.Company), ("@user", Actor.UserId), ("@nonce", token));
        if (already.Count > 0)
        {
            await reauthorize(ct);
            await tx.CommitAsync(ct);
            return new { Success = true, AlreadyExisted = true, Message = "Bu Medica onayı daha önce işlendi; tekrar kaydedilmedi." };
        }
        // Plans again under the application lock. A record that already carries this reference is
        // skipped rather than duplicated.
        var plan = await Plan(doc, snapshot.Options, tx, ct);
        if (plan.State.Existing.Count > 0)
        {
            await reauthorize(ct);
            await tx.CommitAsync(ct);
            return new { Success = true, AlreadyExisted = true, Message = doc.Reference + " · ERP’de kayıtlı; atlandı." };
        }
        // The version must equal the one the client last saw. Any change in mappings or number
        // since the preview forces a new preview.
        if (plan.Version != snapshot.State)
            throw new CardRuleException("Medica eşlemeleri veya kayıt numarası değişti. Yeniden önizleyin.", 409, null);
        // Rule failures that Plan collected are returned together, for example "a · b".
        if (plan.Errors.Length > 0)
            throw new CardRuleException(string.Join(" · ", plan.Errors), 409);
        var state = plan.State;
        var customer = state.Customer;
        var sales = state.Sales;
        var material = state.Material;
        // Reaching this point with no errors means Plan built a New card for every lookup that
        // missed. The customer is inserted with type 3, the material with type 0, and the
        // salesperson with no type.
        if (customer is null) customer = await Added("Cariler", "CariId", plan.NewCustomer!, 3);
        if (sales is null) sales = await Added("Plasiyer", "PlasiyerId", plan.NewSales!, null);
        if (doc.Mode == 0 && material is null)
            material = await Added("Malzemeler", "MalzemeId", plan.NewMaterial!, 0);
        // The graph is rebuilt here with real ids, because Plan built it with placeholder id 1 for
        // cards that did not yet exist. The invoice path marks full exemption when the exemption
        // row's TamIstisna is true.
        var graph = doc.Mode == 1
            ? MedicaCollectionRules.Build(doc, plan.Number, (int)N(customer, "CariId"),
                (int)N(sales, "PlasiyerId"), customer, state.Account, RecordActor, snapshot.Options.Hidden)
            : MedicaInvoiceRules.Build(doc, plan.Price!, plan.Number, (int)N(customer, "CariId"),
                (int)N(sales, "PlasiyerId"), material!, (int)N(state.Warehouse!, "ID"), RecordActor,
                snapshot.Options.Hidden, state.Exemption?.GetValueOrDefault("TamIstisna") is true);
        // ids is indexed like graph.Records, so ids[graph.Root] is the id of the header.
        var ids = await ErpImportedRecordGraphWriter.Write(db, tx, Actor.Company, graph, timeout, ct);
        // Only automatic numbering consumes the template. A manual number leaves the sequence
        // untouched.
        if (doc.ManualNumber is null)
            await ErpLegacyNumbering.Consume(db, tx, state.Template!, timeout, ct);
        // The business-log module is 8 for pos receipts and otherwise Root's module. The document
        // type is 1 only for bank receipts.
        var module = doc.Kind == "pos" ? 8 : Root(doc).Module;
        var documentType = doc.Kind == "bank" ? 1 : 0;
        var header = graph.Records[graph.Root].Values;
        // Uses the same amount-column rule as View applies to a stored header.
        var amount = N(header, doc.Mode == 0 ? "GenelToplam" : doc.Kind == "cash" ? "Toplam" : "Tutar");
        var detail = ErpBusinessLog.Document(doc.Date, plan.Number,
            header.GetValueOrDefault("Turu"), amount,
            ErpBusinessLog.RecordName(S(customer, "Kodu"), S(customer, "Adi")),
            null, null, header.GetValueOrDefault("Aciklama"), "Tutar (TL)");
        await ErpBusinessLog.Write(db, tx, timeout, Actor.Company, Actor.UserId, Actor.LoginName,
            module, documentType, ids[graph.Root], "Medicasimple aktarımı", true, ct,
            false, null, detail + " · " + token, null, null);
        var log = new Dictionary<string, object?> { ["SirketKodu"] = Actor.Company,
            ["Rapor"] = "Web App · Medicasimple aktarımı. Fiş No: " + plan.Number + " · " +
                doc.Reference, ["KullaniciAdiSoyadi"] = RecordActor.UserName, ["Tarih"] = RecordActor.Now,
            ["LogPlatformu"] = "Medicasimple", ["LogTuru"] = doc.Mode == 0 ? "Hata" : "Bilgilendirme" };
        // The row is checked against the live LogEticaret schema before insertion. A mismatch
        // throws, and the whole transaction rolls back with the cards and the graph.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, tx, "LogEticaret", timeout, ct), log, true);
        await SqlRecordWriter.Write(db, tx, "LogEticaret", "Id", 0, log, timeout, ct);
        // Authorization is checked last. A failure here rolls back the cards, the graph, the
        // number consumption and both logs together.
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return new { Success = true, ErpId = ids[graph.Root], RecordNumber = plan.Number,
            Amount = amount.ToString(CultureInfo.InvariantCulture),
            Message = doc.Reference + " · Medica kaydı aktarıldı.", plan.Warnings };
    }
    /// <summary>
    /// Unknown kinds map to an empty table and module 0, which Existing treats as having no stored
    /// record.
    /// </summary>
    static (string Table, string Key, int Module) Root(MedicaDocument d) => d.Kind switch
    {
        "treatment" => ("Belgeler", "BelgeId", 3), "cash" => ("KasaFisleri", "ID", 4),
        "bank" => ("BankaFisleri", "ID", 7), "pos" or "exchange" => ("CariHareketFisleri", "ID", 2),
        _ => ("", "", 0)
    };
    /// <summary>
    /// Finds the stored record by Ozelkod equal to the Medica reference, so the reference is the
    /// duplicate key. The header comes first, followed by its linked cards and movements. Every row
    /// passes Demand, so a single invisible row fails the whole plan with access denied instead of
    /// returning partial data.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> Existing(MedicaDocument d,
        SqlTransaction tx, CancellationToken ct)
    {
        var (table, key, module) = Root(d);
        if (table == "") return [];
        var header = await Find(table, key, "Ozelkod=@code", tx, ct, ("@code", d.Reference));
        if (header is null) return [];
        var rows = new List<Dictionary<string, object?>> { header };
        // Zero ids are skipped. A positive id that does not resolve throws inside Account.
        async Task Include(string accountTable, string accountKey, int accountId)
        {
            if (accountId <= 0) return;
            rows.Add(await Account(accountTable, accountKey, accountId, tx, ct) ?? throw new ErpAccessDeniedException());
        }
        var id = (int)N(header, key);
        await Include("Cariler", "CariId", (int)N(header, "CariId"));
        await Include("KasaKartlari", "ID", (int)N(header, "KasaId"));
        await Include("BankaHesaplari", "ID", (int)N(header, "BankaId"));
        // Bank receipts (module 7) find bank movements by BankaFisId, and pos or exchange receipts
        // (module 2) find them by module and header id. Other modules find none.
        var detail = module == 7
            ? await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BankaFisId=@id", tx, ct, ("@company", Actor.Company), ("@id", id))
            : module == 2
                ? await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND HareketModul=2 AND HareketBelgeId=@id", tx, ct, ("@company", Actor.Company), ("@id", id))
                : [];
        foreach (var bank in detail)
        {
            Demand(bank);
            rows.Add(bank);
            await Include("Cariler", "CariId", (int)N(bank, "CariId"));
            await Include("BankaHesaplari", "ID", (int)N(bank, "BankaId"));
            await Include("VisaPoslar", "PosId", (int)N(bank, "VisaPosId"));
        }
        // Bank receipts reach their current-account movements by joining through bank movements.
        // Otherwise the match is on module and header id; for example, a cash receipt matches
        // HareketModul 4 with HareketBelgeId equal to the header id.
        var current = await Rows(module == 7
            ? "SELECT c.* FROM dbo.CariHareketleri c WITH(UPDLOCK,HOLDLOCK) JOIN dbo.BankaHareketleri b ON b.ID=c.HareketBelgeId AND b.SirketKodu=c.SirketKodu WHERE c.SirketKodu=@company AND c.HareketModul=7 AND b.BankaFisId=@id"
            : "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND HareketModul=@module AND HareketBelgeId=@id",
            tx, ct, ("@company", Actor.Company), ("@module", module), ("@id", id));
        foreach (var line in current)
        {
            Demand(line);
            rows.Add(line);
            await Include("Cariler", "CariId", (int)N(line, "CariId"));
            await Include("VisaPoslar", "PosId", (int)N(line, "PosId"));
        }
        return rows;
    }
    /// <summary>
    /// A synthesized card must pass the same visibility check as a stored row. A copy then receives
    /// the audit columns that the table actually has and is validated against the schema. The input
    /// itself is left unchanged.
    /// </summary>
    async Task ValidateNew(string table, Dictionary<string, object?> input,
        SqlTransaction tx, CancellationToken ct)
    {
        Demand(input, table == "Cariler");
        var candidate = new Dictionary<string, object?>(input);
        var schema = await SqlRecordSchema.Read(db, tx, table, timeout, ct);
        foreach (var managed in new Dictionary<string, object>
        {
            ["EkleyenKullaniciId"] = Actor.UserId,
            ["EkleyenKullaniciAdiSoyadi"] = RecordActor.UserName,
            ["EklemeZamani"] = RecordActor.Now
        })
        {
            if (schema.Any(column => S(column, "name") == managed.Key))
                candidate[managed.Key] = managed.Value;
        }
        SqlRecordSchema.Validate(schema, candidate, true);
    }
    /// <summary>
    /// Reference fields are set to 1 because the ids they point to may not exist yet. Only the
    /// shape of each record is checked against its table.
    /// </summary>
    async Task ValidateGraph(ImportedRecordGraph graph, SqlTransaction tx, CancellationToken ct)
    {
        foreach (var record in graph.Records)
        {
            var candidate = new Dictionary<string, object?>(record.Values);
            foreach (var reference in record.References) candidate[reference.Field] = 1;
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, tx, record.Table, timeout, ct),
                candidate, true);
        }
    }
    internal async Task<MedicaPlan> Plan(MedicaDocument d, MedicaOptions o,
        SqlTransaction tx, CancellationToken ct)
    {
        // Structural checks throw before the try block, so they propagate as exceptions instead of
        // becoming plan errors.
        if (o is null || d.Mode is < 0 or > 1 || d.Mode == 0 && d.Treatment is null || d.Mode == 1 && d.Collection is null)
            throw new ArgumentException("Medica aktarım bilgisi geçersiz.");
        // The hidden option requires AllowHidden. A restricted actor whose department is set must
        // have that department listed. These denials abort the request.
        if (o.Hidden && !authority.AllowHidden || !Actor.Access.Unrestricted &&
            !string.IsNullOrEmpty(Actor.Department) && !Actor.Access.Departments.Contains(Actor.Department))
            throw new ErpAccessDeniedException();
        // When the record already exists, the rest of the planning is skipped. The plan then
        // carries only the existing rows and the number is the manual number or "".
        var existing = await Existing(d, tx, ct);
        var errors = new List<string>(); var warnings = new List<string>();
        Dictionary<string, object?>? customer = null, sales = null, material = null, warehouse = null;
        Dictionary<string, object?>? account = null, linkedBank = null, exemption = null, template = null;
        Dictionary<string, object?>? newCustomer = null, newSales = null, newMaterial = null;
        var accounts = new List<Dictionary<string, object?>>();
        MedicaNativePrice? price = null; ImportedRecordGraph? graph = null; var number = d.ManualNumber ?? "";
        try
        {
            if (existing.Count == 0)
            {
                if (d.Mode == 0 && (d.Treatment!.TreatmentPlan?.Patient is null ||
                        d.Treatment.Assignee is null || d.Treatment.Currency is null) ||
                    d.Mode == 1 && (d.Collection!.Patient is null || d.Collection.CreatedByUser is null))
                    throw new ArgumentException("Medica hasta, hekim veya döviz bilgisi eksik.");
                // The lower bound is the earliest date SQL Server's datetime type can store.
                if (d.Date < new DateTime(1753, 1, 1) || d.Date.Year > 9999)
                    throw new ArgumentException("Medica kayıt tarihi SQL aralığı dışında.");
                // A customer found by code is reused; otherwise a new card is synthesized and
                // validated. An existing customer whose Aktif is false blocks cash, pos and
                // exchange receipts, while a null Aktif does not block.
                customer = await Find("Cariler", "CariId", "Kodu=@code", tx, ct, ("@code", d.CustomerCode));
                if (customer is null)
                {
                    newCustomer = MedicaCards.Customer(d, Actor.Company);
                    await ValidateNew("Cariler", newCustomer, tx, ct);
                }
                else if (d.Kind is "cash" or "pos" or "exchange" &&
                         customer.GetValueOrDefault("Aktif") is bool active && !active)
                    throw new CardRuleException("Cari Hesap Aktif Değil İşlem Yapılamaz!", 409);
                sales = await Find("Plasiyer", "PlasiyerId", "Kodu=@code", tx, ct, ("@code", d.SalesCode));
                if (sales is null)
                {
                    newSales = MedicaCards.Sales(d, Actor.Company);
                    await ValidateNew("Plasiyer", newSales, tx, ct);
                }
                if (d.Mode == 0)
                {
                    var operation = d.Treatment!.ClinicOperation ?? throw new ArgumentException("Medica işlem bilgisi eksik.");
                    // Matches the material by name or by the code derived from the operation id.
                    // With several matches, TOP(1) ordered by MalzemeId takes the lowest id.
                    material = await Find("Malzemeler", "MalzemeId", "Adi=@name OR Kodu=@code", tx, ct,
                        ("@name", operation.Name), ("@code", MedicaImport.Code(operation.Id, true)));
                    if (material is null)
                    {
                        newMaterial = MedicaCards.Material(operation, Actor.Company, Actor.Department);
                        await ValidateNew("Malzemeler", newMaterial, tx, ct);
                    }
                    // Invoices require a warehouse with code 0 that the actor can see.
                    warehouse = await Find("MalzemeAmbarlari", "ID", "AmbarKodu=N'0'", tx, ct) ??
                        throw new CardRuleException("Seçili şirkette yetkili 0 kodlu ambar bulunamadı.", 409);
                    var priceMaterial = material ?? newMaterial!;
                    // The VAT rate is passed only when Kdv holds a non-null value. The country
                    // comes from the new card when the customer is new.
                    price = MedicaNativeRules.Price(d.Treatment!,
                        S(priceMaterial, "Brm1"), priceMaterial.GetValueOrDefault("Kdv") is { } tax ? N(priceMaterial, "Kdv") : null,
                        (int)N(priceMaterial, "MalzemeId"), S(customer ?? newCustomer!, "Ulke"));
                    // A non-empty exemption code must exist in KdvIstisnaKodlari. Its TamIstisna
                    // flag later marks the invoice as fully exempt.
                    if (price.Exemption != "")
                    {
                        exemption = (await Rows("SELECT TOP(1) * FROM dbo.KdvIstisnaKodlari WITH(UPDLOCK,HOLDLOCK) WHERE Kodu=@code ORDER BY Id", tx, ct, ("@code", price.Exemption))).SingleOrDefault()
                            ?? throw new CardRuleException("Fatura oluşturulamadı. Lütfen geçerli bir KDV muafiyet kodu giriniz.", 409);
                    }
                }
                else
                {
                    if (d.Collection!.Currency is null || d.Collection.PaymentType is null)
                        throw new ArgumentException("Medica döviz/ödeme bilgisi eksik.");
                    // A POS must be selected, and no bank or cash entry may be left at zero or
                    // below.
                    if (o.Pos <= 0 || o.Banks.Any(id => id <= 0) || o.Cash.Any(id => id <= 0))
                        throw new ArgumentException("Lütfen tüm Kasa, Pos ve Banka alanlarını seçiniz.");
                    // Zip pairs the selected accounts in order with currency codes 1, 2, 3 and 5:
                    // the first must have DovizTuru 1, the fourth DovizTuru 5. Ids past the fourth
                    // are not checked, and a shorter list checks only the accounts it has.
                    foreach (var (id, currency) in o.Banks.Zip([1, 2, 3, 5]))
                    {
                        var value = await Account("BankaHesaplari", "ID", id, tx, ct) ?? throw new ErpAccessDeniedException();
                        if (N(value, "DovizTuru") != currency) throw new ErpAccessDeniedException();
                        accounts.Add(value);
                    }
                    foreach (var (id, currency) in o.Cash.Zip([1, 2, 3, 5]))
                    {
                        var value = await Account("KasaKartlari", "ID", id, tx, ct) ?? throw new ErpAccessDeniedException();
                        if (N(value, "DovizTuru") != currency) throw new ErpAccessDeniedException();
                        accounts.Add(value);
                    }
                    var pos = await Account("VisaPoslar", "PosId", o.Pos, tx, ct) ?? throw new ErpAccessDeniedException();
                    accounts.Add(pos);
                    // Loads the bank linked to the POS, which is null when BankaHesapId is zero.
                    linkedBank = await Account("BankaHesaplari", "ID", (int)N(pos, "BankaHesapId"), tx, ct);
                    // A pos receipt posts to the POS card. Cash and bank receipts take the id that
                    // the options map from the ISO code, and an id of 0 leaves the account null.
                    // For bank receipts that case adds a warning rather than an error. Exchange
                    // receipts keep a null account.
                    if (d.Kind == "pos") account = pos;
                    else if (d.Kind is "cash" or "bank")
                    {
                        var currency = o.Account(d.Collection.Currency.IsoCode, d.Kind == "bank");
                        account = await Account(d.Kind == "bank" ? "BankaHesaplari" : "KasaKartlari", "ID", currency, tx, ct);
                        if (d.Kind == "bank" && currency == 0)
                            warnings.Add("Lütfen Banka Seçmi Boş Olmasın." + $"Kur:{d.Collection.Currency.IsoCode}");
                    }
                    // These checks run after the account lookups, so access denials from those
                    // lookups take precedence over them.
                    if (d.Payment == "")
                        throw new ArgumentException(d.Refund ? "İade kaydında geri ödeme türü yok; atlandı." : "Medica ödeme türü boş.");
                    if (d.Kind == "unknown") throw new ArgumentException("Bilinmeyen Tahsilat Türü: " + d.Payment);
                }
                // Invoices use document type 8 when the material's Turu is 0 and 9 otherwise.
                // Collections use 0. Series uses this type with the hidden option to choose the
                // numbering source.
                var documentType = d.Mode == 0
                    ? (short)(N(material ?? newMaterial!, "Turu") == 0 ? 8 : 9)
                    : (short)0;
                var (numberTable, numberKey) = d.Series(o.Hidden, documentType);
                if (d.ManualNumber is null)
                {
                    // The next number is only computed here. The template is consumed in Execute,
                    // and an empty result is a warning rather than an error.
                    template = await ErpLegacyNumbering.Read(db, tx, Actor, numberTable, numberKey,
                        timeout, ct);
                    number = ErpLegacyNumbering.Next(template);
                    if (number == "")
                        warnings.Add("Kaynak numara yardımcısı boş numara üretti. İsterseniz kayıt numarasını elle verebilirsiniz.");
                }
                else
                {
                    var (docTable, docKey, _) = Root(d);
                    // Picks the Turu that the duplicate check uses. For example, for a bank refund
                    // the type is 4, so a manual B-7 is rejected when BankaFisleri already has No
                    // B-7 with Turu 4.
                    var type = d.Mode == 0 ? documentType : d.Kind switch
                    {
                        "cash" => d.Refund ? (short)2 : (short)1,
                        "bank" => d.Refund ? (short)4 : (short)2,
                        "pos" => (short)2, _ => (short)90
                    };
                    if (await Find(docTable, docKey, "No=@no AND Turu=@type", tx, ct,
                        ("@no", number), ("@type", type)) is not null)
                        throw new CardRuleException("Aynı numaralı ERP belgesi zaten var.", 409);
                }
                // New cards get placeholder id 1 so the graph can be built and validated before
                // the cards exist. Execute rebuilds the graph with the real ids.
                var selectedCustomer = new Dictionary<string, object?>(customer ?? newCustomer!)
                {
                    ["CariId"] = customer is null ? 1 : N(customer, "CariId")
                };
                var selectedSales = sales is null ? 1 : (int)N(sales, "PlasiyerId");
                if (d.Mode == 0)
                {
                    var selectedMaterial = new Dictionary<string, object?>(material ?? newMaterial!)
                    {
                        ["MalzemeId"] = material is null ? 1 : N(material, "MalzemeId")
                    };
                    graph = MedicaInvoiceRules.Build(d, price!, number, (int)N(selectedCustomer, "CariId"),
                        selectedSales, selectedMaterial, (int)N(warehouse!, "ID"), RecordActor,
                        o.Hidden, exemption?.GetValueOrDefault("TamIstisna") is true);
                }
                else graph = MedicaCollectionRules.Build(d, number, (int)N(selectedCustomer, "CariId"),
                    selectedSales, selectedCustomer, account, RecordActor, o.Hidden);
                await ValidateGraph(graph, tx, ct);
            }
        }
        catch (ErpAccessDeniedException) { throw; }
        catch (ArgumentException exception) { errors.Add(exception.Message); }
        catch (CardRuleException exception) { errors.Add(exception.Message); }
        catch (ArithmeticException) { errors.Add("Medica mali hesabı sayısal sınırı aşıyor."); }
        // The state keeps every looked-up row and account even when there are errors, so View can
        // still show names.
        var state = new MedicaState(customer, sales, material, warehouse, account, linkedBank,
            exemption, template, accounts, existing);
        return new(state, newCustomer, newSales, newMaterial, price, graph, number,
            errors.ToArray(), warnings.ToArray());
    }
}
