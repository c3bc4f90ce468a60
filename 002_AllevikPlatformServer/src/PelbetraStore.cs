/*
 * Imports ERP records of several kinds (invoices when Mode is below 2, a customer card at 2,
 * collections at 3 to 5, a material card with barcodes at 6) in two steps over one shared SQL
 * connection. Plan resolves every ERP reference under a serializable transaction with update locks
 * and gathers validation errors, and Preview, Refresh and Edit turn the document and plan into a
 * snapshot that is JSON-serialized and protected as a ticket for the caller. Open unprotects a
 * ticket and rejects it if the authority hash no longer matches or it has expired. Execute takes a
 * per-company lock, re-plans, requires the plan Version to equal the snapshot State, writes the
 * records, and logs the snapshot nonce so that replaying a ticket returns a duplicate result.
 */
using System.Text.Json;
using System.Globalization;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.DataProtection;

namespace Allevik.Platform.Server;

internal sealed class PelbetraStore
{
    /// <summary>
    /// Every transaction and query in this class runs on this one connection, so a SqlTransaction
    /// passed to a helper must come from a BeginTransactionAsync call on it.
    /// </summary>
    private readonly SqlConnection _db;
    /// <summary>
    /// Supplies the acting user (Actor) and the AllowHidden flag used by Demand, and its hash binds
    /// each ticket to this authority.
    /// </summary>
    private readonly IntegrationExportContext _authority;
    /// <summary>
    /// Passed unchanged to every SQL helper as the command timeout.
    /// </summary>
    private readonly int _timeout;
    /// <summary>
    /// Protects tickets in View and unprotects them in Open; a ticket protected under a different
    /// purpose or key fails in Open with a CryptographicException.
    /// </summary>
    private readonly IDataProtector _protector;

    public PelbetraStore(SqlConnection db, IntegrationExportContext authority, int timeout, IDataProtector protector)
    {
        _db = db;
        _authority = authority;
        _timeout = timeout;
        _protector = protector;
    }

    private IntegrationImportContext Actor => _authority.Actor;
    /// <summary>
    /// Computed afresh from the authority context on each access, so a change of user, company or
    /// access settings makes Open reject tickets issued earlier.
    /// </summary>
    private string Authority => IntegrationRecordValues.Hash(_authority);
    private static string S(IReadOnlyDictionary<string, object?> r, string key) => IntegrationRecordValues.S(r, key);
    private static decimal N(IReadOnlyDictionary<string, object?> r, string key) => IntegrationRecordValues.N(r, key);

    /// <summary>
    /// Forwards to SqlRowReader.Read with this connection and timeout; args are parameter
    /// name/value pairs bound to the SQL text.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(
        string sql,
        SqlTransaction tx,
        CancellationToken ct,
        params (string, object?)[] args)
        => SqlRowReader.Read(_db, tx, sql, _timeout, ct, args);

    /// <summary>
    /// Throws ErpAccessDeniedException unless the row's SirketKodu equals the actor's company and
    /// the row is visible under the actor's access scope. With customer set, a restricted actor is
    /// also refused any row whose Turu is in HiddenTypes, for example Turu 3 when HiddenTypes
    /// contains 3. Turu is read as a decimal and cast to short.
    /// </summary>
    private void Demand(Dictionary<string, object?> row, bool customer = false)
    {
        if (S(row, "SirketKodu") != Actor.Company
            || !IntegrationExportScope.Visible(row, Actor.Access, _authority.AllowHidden)
            || (customer && !Actor.Access.Unrestricted
                && Actor.Access.HiddenTypes.Contains((short)N(row, "Turu"))))
            throw new ErpAccessDeniedException();
    }

    private async Task<Dictionary<string, object?>?> Find(
        string table,
        string key,
        string predicate,
        SqlTransaction tx,
        CancellationToken ct,
        params (string, object?)[] args)
    {
        var rows = await Rows(
            $"SELECT TOP(1) * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ({predicate}) ORDER BY [{key}]",
            tx, ct, args.Append(("@company", Actor.Company)).ToArray());
        // TOP(1) yields at most one row, and SingleOrDefault turns no rows into null.
        var row = rows.SingleOrDefault();
        if (row != null) Demand(row, table == "Cariler");
        return row;
    }

    /// <summary>
    /// A null or blank code returns null without a query. Optional codes therefore count as not
    /// found, which lets the ?? chains in Plan fall through to their defaults.
    /// </summary>
    private Task<Dictionary<string, object?>?> Code(string table, string key, string field, string? code, SqlTransaction tx, CancellationToken ct)
        => string.IsNullOrWhiteSpace(code) ? Task.FromResult<Dictionary<string, object?>?>(null)
            : Find(table, key, $"[{field}]=@code", tx, ct, ("@code", code));

    /// <summary>
    /// Reads the table's column schema, validates the values against it, and writes them through
    /// SqlRecordWriter, returning the integer the writer reports.
    /// </summary>
    private async Task<int> Insert(string table, string key, Dictionary<string, object?> values, SqlTransaction tx, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(_db, tx, table, _timeout, ct);
        SqlRecordSchema.Validate(schema, values, true);
        return await SqlRecordWriter.Write(_db, tx, table, key, 0, values, _timeout, ct);
    }

    /// <summary>
    /// The three failure paths raise CardRuleException with different messages: an unreadable
    /// ticket (CryptographicException), a payload that is not a valid snapshot (JsonException), and
    /// a snapshot that is null, issued for another authority or expired. Expiry is in Unix seconds.
    /// </summary>
    private PelbetraSnapshot Open(string ticket)
    {
        try
        {
            var s = JsonSerializer.Deserialize<PelbetraSnapshot>(_protector.Unprotect(ticket));
            // The throw here is a CardRuleException, which neither catch clause below handles, so
            // it reaches the caller unchanged.
            if (s == null || s.Authority != Authority || s.Expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                throw new CardRuleException("Pelbetra listesini yenileyin; süre veya kullanıcı/şirket yetkisi değişti.");
            return s;
        }
        catch (System.Security.Cryptography.CryptographicException) { throw new CardRuleException("Pelbetra listesini yeniden açın."); }
        catch (JsonException) { throw new CardRuleException("Pelbetra onayı geçersiz."); }
    }

    /// <summary>
    /// Builds the anonymous object returned to the client and embeds a freshly protected ticket, so
    /// any State or Document changes made on the snapshot before this call travel with it.
    /// </summary>
    private object View(PelbetraSnapshot s, PelbetraPlan plan)
    {
        var d = s.Document;
        var st = plan.State;
        var mat = st.Materials.FirstOrDefault();
        var ex = st.Existing;
        var t = d.Collection;
        var inv = d.Invoice;
        var prd = d.Product;
        var cr = d.Customer;
        var code = PelbetraRules.CustomerCode(s.Options.AccountPrefix, d.CustomerCode);
        // The existing row comes from a different table per mode, so the total column is chosen to
        // match: GenelToplam for invoices (Mode below 2) and TOPLAM for collections (3 to 5).
        decimal total = ex == null ? 0 : N(ex, d.Mode < 2 ? "GenelToplam" : d.Mode is >= 3 and <= 5 ? "TOPLAM" : "");
        // A null existing row means a new record. Collections show the stored FISNO, modes 2 and 6
        // show only that the record exists, and invoices show the stored No.
        var recordState = ex == null
            ? "Kayıt edilecek"
            : (d.Mode is >= 3 and <= 5
                ? $"Havuzda kayıtlı ({S(ex, "FISNO")})"
                : d.Mode is 2 or 6
                    ? "ERP’de kayıtlı"
                    : $"{S(ex, "No")} numarası ile kayıtlı.");
        // The detail payload is the first non-null of the invoice lines, the customer (wrapped in
        // an array), the product units and the collection (wrapped in an array).
        object? details = inv != null ? inv.Kalemler
            : cr != null ? new[] { cr }
            : prd != null ? prd.Birimler
            : t != null ? new[] { t } : (object?)null;
        // gross is computed only for a new invoice whose plan has no errors, by summing each
        // resolved line's Total from ErpSimpleInvoiceRules.Amounts. matchedCount reports the
        // number of null entries in Materials when any are null, and otherwise the total count.
        // canUpdate is true when a record exists or when the plan has no errors.
        return new
        {
            state = s.Nonce,
            index = d.Index,
            number = d.Number,
            recordNumber = d.RecordNumber,
            invoiceNumber = d.Invoice?.BelgeNo ?? "",
            receiptNumber = t?.MakbuzNo ?? "",
            date = plan.EffectiveDate,
            dueDate = d.Invoice?.VadeTarihi ?? t?.VadeTarihi ?? default,
            customerCode = code,
            customerName = cr?.Unvan ?? t?.CariAdi ?? "",
            existingCustomer = st.Customer != null ? S(st.Customer, "Adi") : d.Mode < 2 || d.Mode == 2 ? "Açılacak" : "ERP’de bulunamadı",
            materialCode = d.Mode == 6 ? mat == null ? "Yok" : S(mat, "Kodu") : st.Customer == null ? "Yok" : S(st.Customer, "Kodu"),
            materialName = d.Mode == 6 ? S(mat, "Adi") : S(st.Customer, "Adi"),
            salesperson = d.Invoice?.PlasiyerKodu ?? t?.PlasiyerKodu ?? "",
            existingSalesperson = st.Sales == null ? "Yok (ERP’de bulunamadı)" : S(st.Sales, "Adi"),
            description = d.Invoice == null ? t?.Aciklama ?? "" : $"Pelbetra {d.Number}",
            lineTotal = d.Total.ToString(CultureInfo.InvariantCulture),
            total = total.ToString(CultureInfo.InvariantCulture),
            gross = d.Mode < 2 && plan.Errors.Length == 0 && ex == null
                ? plan.Lines.Sum(l => ErpSimpleInvoiceRules.Amounts(l.Line).Total).ToString(CultureInfo.InvariantCulture)
                : null,
            alreadyRecorded = recordState,
            alreadyRecordedCurrent = ex != null,
            matchedCount = st.Materials.Any(m => m == null)
                ? $"{st.Materials.Count(m => m == null)} kalem bulunamadı"
                : $"{st.Materials.Count} kalem eşleşti",
            paymentCode = d.Invoice?.OdemeKodu ?? "",
            warehouseCode = d.Invoice?.DepoKodu ?? "",
            taxNumber = d.Customer?.VergiNo ?? "",
            taxOffice = d.Customer?.VergiDaire ?? "",
            address = d.Customer?.Adres ?? "",
            barcode = d.Product?.Barkod ?? "",
            productCode = d.Product?.Kodu ?? "",
            productName = d.Product?.Adi ?? "",
            match = st.Matches.FirstOrDefault() ?? "Bulunamadı",
            paymentType = t?.Tur switch
            {
                PelbetraTahsilatTur.Nakit => "Nakit",
                PelbetraTahsilatTur.KrediKarti => "Kredi Kartı",
                PelbetraTahsilatTur.Cek => "Çek",
                PelbetraTahsilatTur.Senet => "Senet",
                _ => ""
            },
            details = ErpImportPresentation.Value(details),
            plan.Errors,
            canUpdate = ex != null || plan.Errors.Length == 0,
            ticket = _protector.Protect(JsonSerializer.Serialize(s))
        };
    }

    /// <summary>
    /// Validates the options, plans inside a serializable transaction, and issues a snapshot with a
    /// two-hour expiry and a new GUID nonce. Refresh and Edit keep that nonce, and Execute uses it
    /// as the idempotency marker.
    /// </summary>
    internal async Task<object> Preview(PelbetraDocument d, PelbetraOptions o, PelbetraCariSatir? auxiliary,
        Dictionary<string, object?> company, CancellationToken ct)
    {
        PelbetraParameters.Validate(o);
        // The transaction exists only so that Plan's locked reads happen together. It is committed
        // before the view is built, so no locks are held between preview and execute; the Version
        // stored in the snapshot is what detects changes made in that gap.
        await using var tx = (SqlTransaction)await _db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var plan = await Plan(d, o, auxiliary, company, tx, ct);
        var s = new PelbetraSnapshot(d, o, auxiliary, plan.Version, Authority,
            DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds(), Guid.NewGuid().ToString("N"));
        await tx.CommitAsync(ct);
        return View(s, plan);
    }

    /// <summary>
    /// Re-plans from the stored document and writes the new Version into State, so a later Execute
    /// accepts the current ERP mappings. Expiry and nonce stay as Preview set them. If reauthorize
    /// throws, the transaction is disposed without a commit.
    /// </summary>
    internal async Task<object> Refresh(PelbetraExecute input, Dictionary<string, object?> company,
        Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        var s = Open(input.Ticket);
        await using var tx = (SqlTransaction)await _db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var plan = await Plan(s.Document, s.Options, s.Auxiliary, company, tx, ct);
        s = s with { State = plan.Version };
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return View(s, plan);
    }

    /// <summary>
    /// Sets a manual record number, which is allowed only for modes that have a document number.
    /// The value must be non-null and at most 50 characters; an empty string passes this check.
    /// </summary>
    internal async Task<object> Edit(PelbetraEdit input, Dictionary<string, object?> company, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        var s = Open(input.Ticket);
        if (s.Document.Mode is 2 or 6) throw new ArgumentException("Bu modda belge numarası yok.");
        if (input.RecordNumber == null || input.RecordNumber.Length > 50)
            throw new ArgumentException("Kayıt numarası en fazla50 karakter olmalıdır.");
        await using var tx = (SqlTransaction)await _db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var old = await Plan(s.Document, s.Options, s.Auxiliary, company, tx, ct);
        // Editing is refused once the document is already recorded, or when the mappings differ
        // from those the ticket was issued for, so a number is never set against a stale plan.
        if (old.State.Existing != null || old.Version != s.State)
            throw new CardRuleException("Pelbetra ERP eşlemeleri değişti; yeniden listeleyin.");
        // An unchanged number skips the second plan and returns the current view. The comparison
        // uses RecordNumber, while the change itself is written to ManualNumber.
        if (s.Document.RecordNumber == input.RecordNumber)
        {
            await reauthorize(ct);
            await tx.CommitAsync(ct);
            return View(s, old);
        }
        // The with expression copies the document with only ManualNumber replaced. The plan is
        // rebuilt because numbering and validation depend on the record number.
        var d = s.Document with { ManualNumber = input.RecordNumber };
        var plan = await Plan(d, s.Options, s.Auxiliary, company, tx, ct);
        s = s with { Document = d, State = plan.Version };
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return View(s, plan);
    }

    internal async Task<object> Execute(PelbetraExecute input, Dictionary<string, object?> company,
        Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        // The ticket is checked before the transaction starts, so an expired or foreign ticket
        // takes no lock.
        var s = Open(input.Ticket);
        var d = s.Document;
        var o = s.Options;
        await using var tx = (SqlTransaction)await _db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Takes an exclusive application lock per company, owned by the transaction, so only one
        // Pelbetra write per company runs at a time. Commit or rollback releases it. A negative
        // return from sp_getapplock means the lock was not granted within 15 seconds.
        var locked = await Rows("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;SELECT @r result",
            tx, ct, ("@key", "Web App:Pelbetra:" + Actor.Company));
        // The batch always ends with one SELECT, so Single expects exactly one row.
        if (N(locked.Single(), "result") < 0)
            throw new CardRuleException("Başka bir Pelbetra aktarımı sürüyor. Yeniden deneyin.");
        // Maps the mode to the module number used for both the duplicate lookup and the log write,
        // so the two stay consistent. For example, Mode 4 gives 15, Mode 1 gives 3, Mode 6 gives 1
        // and Mode 2 gives 2.
        var module = d.Mode == 2 ? 2 : d.Mode == 6 ? 1 : d.Mode < 2 ? 3 : 15;
        // Tickets derived from one Preview through Refresh or Edit share this nonce, so they share
        // one marker.
        string idempotencyMarker = "Pelbetra:" + s.Nonce;
        // Searches this company's and user's log rows for the module whose Header begins with "Web
        // App" and whose Details contain the marker. UPDLOCK and HOLDLOCK keep that range locked
        // until commit.
        var existing = await Rows("SELECT TOP(1) KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND ModuleNo=@module AND Header LIKE N'Web App%' AND CHARINDEX(@token,Details)>0",
            tx, ct, ("@company", Actor.Company), ("@user", Actor.UserId), ("@module", module), ("@token", idempotencyMarker));
        // A prior log entry means this ticket was already executed, so the method commits without
        // writing anything and reports a duplicate.
        if (existing.Count > 0)
        {
            await reauthorize(ct);
            await tx.CommitAsync(ct);
            return new { saved = true, duplicate = true, message = "Bu Pelbetra onayı daha önce işlendi; tekrar kaydedilmedi." };
        }
        var plan = await Plan(d, o, s.Auxiliary, company, tx, ct);
        var st = plan.State;
        // A record found during planning is reported as a duplicate rather than an error. This
        // check runs before the version check, so an import that has already landed elsewhere
        // still succeeds quietly.
        if (st.Existing != null)
        {
            await reauthorize(ct);
            await tx.CommitAsync(ct);
            return new { saved = true, duplicate = true, message = d.Number + " · Zaten kayıtlı; tekrar aktarılmadı." };
        }
        // Any change in the ERP mappings since the ticket was issued stops the write, and then any
        // planning error stops it, with all messages joined by " · ".
        if (plan.Version != s.State) throw new CardRuleException("Pelbetra ERP eşlemeleri veya mali ayarlar değişti. Yeniden listeleyin.");
        if (plan.Errors.Length > 0) throw new CardRuleException(string.Join(" · ", plan.Errors));
        // Starts as the document total; only the invoice branch replaces it with the total the
        // invoice writer reports.
        decimal total = d.Total;
        int id;
        string number;
        if (d.Mode == 6)
        {
            // For Mode 6, Plan has already built and validated the material card, so it is
            // non-null here. Barcode rows are inserted with the new material id, whereas Plan
            // validated them with a placeholder id.
            id = await ErpImportedCardStore.Insert(_db, tx, "Malzemeler", "MalzemeId", plan.NewMaterial!, Actor.Company, Actor.UserId, "Pelbetra Aktarım " + Actor.UserName, _timeout, ct);
            foreach (var b in PelbetraCards.Barcodes(d.Product!, id, Actor.Company))
                await Insert("MalzemeBarkodlari", "ID", b, tx, ct);
            number = d.Number;
        }
        else if (d.Mode == 2)
        {
            // For Mode 2, reaching this point means no customer exists and Plan produced no
            // errors, and in that case Plan always builds the customer card. The card's Kodu
            // becomes the returned number.
            id = await ErpImportedCardStore.Insert(_db, tx, "Cariler", "CariId", plan.NewCustomer!, Actor.Company, Actor.UserId, "Pelbetra Aktarım " + Actor.UserName, _timeout, ct, 1);
            number = S(plan.NewCustomer!, "Kodu");
        }
        else if (d.Mode < 2)
        {
            var customer = st.Customer;
            if (customer == null)
            {
                // A missing customer reaches this point only when CreateCustomers allowed Plan to
                // build a card. The inserted row is read back through Find so the writer receives
                // the full stored row and Demand checks its visibility.
                int customerId = await ErpImportedCardStore.Insert(_db, tx, "Cariler", "CariId", plan.NewCustomer!, Actor.Company, Actor.UserId, "Pelbetra Aktarım " + Actor.UserName, _timeout, ct, 1);
                customer = await Find("Cariler", "CariId", "CariId=@id", tx, ct, ("@id", customerId))
                    ?? throw new ErpAccessDeniedException();
            }
            var writer = new ErpSimpleSalesInvoiceWriter(_db, new SimpleInvoiceWriteContext(Actor.Company, Actor.UserId, Actor.LoginName, Actor.UserName, Actor.Department), _timeout);
            var saved = await writer.Write(new SimpleInvoiceDocument(d.RecordNumber, d.Reference, d.Invoice!.Tarih, d.Invoice.VadeTarihi, "Pelbetra aktarım " + d.Number, 1, 1m, plan.Lines, "Pelbetra fatura aktarımı", d.InvoiceType, 0, (int)N(st.Sales!, "PlasiyerId"), 0, false, (int)N(st.Branch!, "CariSubeId"), false, true), customer, st.Warehouse!, company, tx, ct);
            // The writer's result is serialized to JSON and read back by property name to obtain
            // its id, number and total.
            var je = System.Text.Json.JsonSerializer.SerializeToElement(saved);
            id = je.GetProperty("id").GetInt32();
            number = je.GetProperty("number").GetString()!;
            total = je.GetProperty("total").GetDecimal();
            // Writes the document reference into Ozelkod on the saved Belgeler row, inside the
            // same transaction.
            await SqlRecordWriter.Write(_db, tx, "Belgeler", "BelgeId", id, new Dictionary<string, object?> { ["Ozelkod"] = d.Reference }, _timeout, ct);
        }
        else
        {
            // The returned number is the manual number when one is set, otherwise the document
            // number, cut to 50 characters the same way as FISNO in SaveCollection.
            id = await SaveCollection(d, o, st, plan.EffectiveDate, tx, ct);
            var old = string.IsNullOrEmpty(d.ManualNumber) ? d.Number : d.ManualNumber;
            number = PelbetraRules.Left(old, 50);
        }
        // The log entry carries the idempotency marker and is written in the same transaction as
        // the records, so both commit together and a replayed ticket finds the entry.
        await ErpBusinessLog.Write(_db, tx, _timeout, Actor.Company, Actor.UserId, Actor.LoginName, module, 0,
            id, "Pelbetra aktarımı", true, ct, details: idempotencyMarker);
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        // For credit-card collections with an empty POS code, the message gains a warning; Plan
        // does not treat that case as an error.
        return new
        {
            saved = true,
            id,
            number,
            total = total.ToString(CultureInfo.InvariantCulture),
            message = d.Number + " · " + (d.Mode == 2 ? "Cari açıldı." : d.Mode == 6 ? "Malzeme ve barkodlar açıldı." : d.Mode < 2 ? "Fatura aktarıldı." : "Tahsilat havuzuna aktarıldı.")
                      + (d.Collection?.Tur == PelbetraTahsilatTur.KrediKarti && st.AccountCode == "" ? " POS kodu boş; ön tanımlı POS veya Satış Tems(Plasiyer) kartını kontrol edin." : "")
        };
    }

    /// <summary>
    /// Checks the date locks, builds one header row and one detail row from the collection and
    /// resolved state, and returns the id from ErpMobileCollectionWriter. The caller supplies Sales
    /// and Customer as non-null, because Plan reports an error for collections without them.
    /// </summary>
    private async Task<int> SaveCollection(PelbetraDocument d, PelbetraOptions o, PelbetraState state, DateTime date,
        SqlTransaction tx, CancellationToken ct)
    {
        var t = d.Collection!;
        // Plan checked these same document types for the same date, but that check may have run in
        // an earlier transaction, so it is repeated inside the writing transaction.
        foreach (int doc in new[] { 15, 4, 6, 8 })
            await ErpDocumentDateLock.Demand(_db, tx, Actor.Company, doc, date, "Pelbetra tahsilatı", _timeout, ct);
        var title = PelbetraRules.CollectionTitle(t.Tur);
        // Payment type code: Nakit 1, KrediKarti 2, Cek 3, Senet 4, and 3 for any other value.
        var code = t.Tur switch
        {
            PelbetraTahsilatTur.Nakit => "1",
            PelbetraTahsilatTur.KrediKarti => "2",
            PelbetraTahsilatTur.Cek => "3",
            PelbetraTahsilatTur.Senet => "4",
            _ => "3"
        };
        var visa = t.Tur == PelbetraTahsilatTur.KrediKarti;
        // FISNO prefers the manual number and is cut to 50 characters. ACIKLAMA joins the
        // non-blank parts with spaces up to 499 characters, so with a blank Aciklama and a CariAdi
        // of "Y" it becomes "Pelbetra <title> Y". MAKBUZNO falls back to the document number.
        var header = new Dictionary<string, object?>
        {
            ["TARIH"] = date,
            ["FISNO"] = PelbetraRules.Left(string.IsNullOrEmpty(d.ManualNumber) ? d.Number : d.ManualNumber, 50),
            ["STKOD"] = PelbetraRules.Left(S(state.Sales!, "Kodu"), 50),
            ["CARIKOD"] = S(state.Customer!, "Kodu"),
            ["TOPLAM"] = t.Tutar,
            ["ACIKLAMA"] = PelbetraRules.Left(string.Join(" ", new[] { "Pelbetra", title, t.Aciklama, t.CariAdi }
                .Where(s => !string.IsNullOrWhiteSpace(s))), 499),
            ["AKTARIMZAMAN"] = OrderImportService.Now,
            ["MOBILKAYITZAMAN"] = OrderImportService.Now,
            ["SUBEKODU"] = 0,
            ["DURUMU"] = 1,
            ["MAKBUZNO"] = PelbetraRules.Left(string.IsNullOrWhiteSpace(t.MakbuzNo) ? d.Number : t.MakbuzNo, 49),
            ["KONUMLONG"] = 0m,
            ["CariZiyaretId"] = 0,
            ["DigerReferansKodu"] = d.Reference,
            ["PROJEKODU"] = o.Project
        };
        // VADE uses the collection date when no due date was given (DateTime.MinValue). The VISA
        // fields are filled only for credit cards, and HESAPNO carries the POS or cash code
        // resolved in Plan.
        var det = new Dictionary<string, object?>
        {
            ["TUR"] = title,
            ["TURKOD"] = code,
            ["VADE"] = t.VadeTarihi == DateTime.MinValue ? date : t.VadeTarihi,
            ["TUTAR"] = t.Tutar,
            ["ODEMEYER"] = "",
            ["BANKA"] = PelbetraRules.Left(t.BankaAdi, 49),
            ["BANKAKOD"] = "",
            ["HESAPNO"] = PelbetraRules.Left(state.AccountCode, 49),
            ["SERINO"] = PelbetraRules.Left(t.MakbuzNo, 49),
            ["SENETNO"] = PelbetraRules.Left(t.MakbuzNo, 49),
            ["NETSISFISNO"] = d.Reference,
            ["SENEDEIST"] = 0,
            ["VISAONAYKODU"] = visa ? PelbetraRules.Left(t.MakbuzNo, 49) : "",
            ["VISAPOSKODU"] = visa ? PelbetraRules.Left(state.AccountCode, 50) : ""
        };
        return await ErpMobileCollectionWriter.Write(_db, tx, Actor.Company, header, new[] { det }, _timeout, ct);
    }

    /// <summary>
    /// Tries each non-blank barcode in order. It first looks in MalzemeBarkodlari, preferring the
    /// lowest Oncelik (null counts as 1) and then the lowest ID, and follows the row's MalzemeId;
    /// failing that, it matches Malzemeler.EticaretBarkod1. After all barcodes it tries Kodu and
    /// then UreticiKodu. It returns the material, or null, with a label naming how it matched.
    /// </summary>
    private async Task<(Dictionary<string, object?>?, string)> Material(string? code, IEnumerable<string> barcodes, List<Dictionary<string, object?>?> seen, SqlTransaction tx, CancellationToken ct)
    {
        foreach (var b in barcodes.Where(b => !string.IsNullOrWhiteSpace(b)))
        {
            var row = (await Rows("SELECT TOP(1) * FROM dbo.MalzemeBarkodlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Barkod=@code ORDER BY ISNULL(Oncelik,1),ID",
                tx, ct, ("@company", Actor.Company), ("@code", b.Trim()))).SingleOrDefault();
            // Records one entry per barcode tried, including null for a barcode with no barcode
            // row, until a match ends the loop.
            seen.Add(row);
            if (row != null)
            {
                // A barcode row outside the actor's visibility throws here rather than falling
                // through to the other lookups.
                Demand(row);
                var mat = await Find("Malzemeler", "MalzemeId", "MalzemeId=@id", tx, ct, ("@id", N(row, "MalzemeId")));
                if (mat != null) return (mat, "Barkod");
            }
            var fallback = await Code("Malzemeler", "MalzemeId", "EticaretBarkod1", b, tx, ct);
            if (fallback != null) return (fallback, "Barkod");
        }
        // The code is trimmed; a null or blank code makes both lookups return null without a
        // query.
        var byCode = await Code("Malzemeler", "MalzemeId", "Kodu", code?.Trim(), tx, ct);
        if (byCode != null) return (byCode, "Malzeme kodu");
        var byProduct = await Code("Malzemeler", "MalzemeId", "UreticiKodu", code?.Trim(), tx, ct);
        return (byProduct, byProduct == null ? "Bulunamadı" : "Üretici kodu");
    }

    /// <summary>
    /// Looks for a record already created from this document: Belgeler rows for invoices and
    /// ST_TABLO_TAHSILATFIS rows for collections. Other modes return null, and Plan supplies their
    /// existing row itself.
    /// </summary>
    private async Task<Dictionary<string, object?>?> Existing(PelbetraDocument d, SqlTransaction tx, CancellationToken ct)
    {
        Dictionary<string, object?>? existing = null;
        if (d.Mode < 2)
        {
            // The reference is tried first against BelgeNo. Then each distinct trimmed invoice
            // number is tried against No or BelgeNo, and ??= skips the remaining lookups once one
            // matches.
            existing = await Find("Belgeler", "BelgeId", "Turu=@type AND BelgeNo=@reference", tx, ct,
                ("@type", d.InvoiceType), ("@reference", d.Reference));
            var numbers = new[] { d.Invoice!.BelgeNo, d.Invoice.Numara }
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.Ordinal);
            foreach (var number in numbers)
                existing ??= await Find("Belgeler", "BelgeId", "Turu=@type AND (No=@number OR BelgeNo=@number)", tx, ct,
                    ("@type", d.InvoiceType), ("@number", number));
            // A found invoice whose customer is absent from this company makes Find return null,
            // and one whose customer is not visible makes Demand throw. Either way, the existence
            // of the invoice is not revealed.
            bool hidden = existing != null && N(existing, "CariId") > 0
                && await Find("Cariler", "CariId", "CariId=@id", tx, ct, ("@id", N(existing, "CariId"))) == null;
            if (hidden) throw new ErpAccessDeniedException();
        }
        else if (d.Mode is >= 3 and <= 5)
        {
            await MobileCollectionCompany.Demand(_db, tx, _timeout, ct);
            await MobileCollectionCompany.DemandKnownReference(_db, tx, d.Reference, _timeout, ct);
            var rows = await Rows("SELECT TOP(1) f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND "
                + MobileCollectionCompany.Predicate("f", "@company", "dbo.") + " ORDER BY f.ID", tx, ct,
                ("@company", Actor.Company), ("@reference", d.Reference));
            existing = rows.SingleOrDefault();
            // For a restricted actor, a collection whose CARIKOD does not resolve to a visible
            // customer is refused rather than reported as already recorded.
            if (existing != null && await Code("Cariler", "CariId", "Kodu", S(existing, "CARIKOD"), tx, ct) == null && !Actor.Access.Unrestricted)
                throw new ErpAccessDeniedException();
        }
        return existing;
    }

    /// <summary>
    /// Checks the document shape and options, then resolves customer, branch, salesperson,
    /// warehouse, project, materials, the existing record, the POS or cash card, the default
    /// payment and the numbering options. When no record exists yet, it runs the per-mode
    /// validation. Expected problems become entries in the error list, while access denial always
    /// propagates.
    /// </summary>
    internal async Task<PelbetraPlan> Plan(PelbetraDocument d, PelbetraOptions o, PelbetraCariSatir? auxiliary, Dictionary<string, object?> company, SqlTransaction tx, CancellationToken ct)
    {
        if (d.Mode is < 0 or > 6 || (d.Mode < 2 && d.Invoice == null)
            || (d.Mode == 2 && d.Customer == null) || (d.Mode is >= 3 and <= 5 && d.Collection == null)
            || (d.Mode == 6 && d.Product == null))
            throw new ArgumentException("Pelbetra belge türü geçersiz.");
        PelbetraParameters.Validate(o);
        // Collections take the date from PelbetraRules.CollectionDate with today as input, Mode 2
        // uses today, and the other modes use the document date.
        var documentDate = d.Collection != null ? PelbetraRules.CollectionDate(d.Collection, OrderImportService.Today)
            : d.Mode == 2 ? OrderImportService.Today : d.Date;
        // The department check applies only to invoices, and only for restricted actors whose
        // department is set.
        if (d.Mode < 2 && !Actor.Access.Unrestricted
            && !string.IsNullOrEmpty(Actor.Department)
            && !Actor.Access.Departments.Contains(Actor.Department))
            throw new ErpAccessDeniedException();

        var code = PelbetraRules.CustomerCode(o.AccountPrefix, d.CustomerCode);
        var customer = d.Mode == 6 ? null : await Code("Cariler", "CariId", "Kodu", code, tx, ct);
        Dictionary<string, object?>? branch = null;
        // A customer code may instead name a branch (CariSube). In that case the branch is kept
        // and its parent Cariler row becomes the customer; a parent that cannot be found or seen
        // is an access denial.
        if (customer == null && (d.Mode < 2 || d.Mode is >= 3 and <= 5))
        {
            var b = await Code("CariSube", "CariSubeId", "Kodu", code, tx, ct);
            if (b != null)
            {
                branch = b;
                customer = await Find("Cariler", "CariId", "CariId=@id", tx, ct, ("@id", N(b, "CariId")))
                    ?? throw new ErpAccessDeniedException();
            }
        }
        var salespersonCode = d.Invoice?.PlasiyerKodu ?? d.Collection?.PlasiyerKodu;
        // No salesperson is resolved for Mode 6, or for Mode 2 when the customer already exists.
        // Otherwise the document's code is tried before the default from the options.
        var sales = d.Mode == 6 || (d.Mode == 2 && customer != null) ? null
            : await Code("Plasiyer", "PlasiyerId", "Kodu", salespersonCode, tx, ct)
            ?? await Code("Plasiyer", "PlasiyerId", "Kodu", o.Salesperson.Trim(), tx, ct);
        // The warehouse is tried by integration code, then by warehouse code from the document,
        // then by the default warehouse code from the options.
        var warehouse = d.Mode < 2 ? await Code("MalzemeAmbarlari", "ID", "EntegrasyonKodu", d.Invoice!.DepoKodu, tx, ct)
            ?? await Code("MalzemeAmbarlari", "ID", "AmbarKodu", d.Invoice.DepoKodu, tx, ct)
            ?? await Code("MalzemeAmbarlari", "ID", "AmbarKodu", o.Warehouse.Trim(), tx, ct) : null;
        var project = d.Mode < 2 ? await Code("ProjeKodlari", "Id", "Kodu", o.Project, tx, ct) : null;

        var seen = new List<Dictionary<string, object?>?>();
        var matches = new List<string>();
        // For invoices, entries are parallel to Kalemler, so materials[i] belongs to line i, and
        // unmatched lines keep a null entry; the line loop below relies on this.
        List<Dictionary<string, object?>?> materials = new();
        if (d.Invoice != null)
        {
            foreach (var l in d.Invoice.Kalemler ?? new())
            {
                var (mat, how) = await Material(l.MalzemeKodu, new[] { l.Barkod }, seen, tx, ct);
                materials.Add(mat);
                matches.Add(how);
            }
        }
        else if (d.Product != null)
        {
            var product = d.Product;
            var (mat, how) = await Material(product.Kodu, product.Barkodlar ?? new(), seen, tx, ct);
            materials.Add(mat);
            matches.Add(how);
        }
        // Mode 2's existing record is the found customer and Mode 6's is the first matched
        // material; the other modes search for the created document.
        var existing = d.Mode == 2 ? customer
            : d.Mode == 6 ? materials.FirstOrDefault()
            : await Existing(d, tx, ct);
        string posCode = "";
        Dictionary<string, object?>? pos = null;
        // For credit cards, the salesperson's default POS is used when the option allows it and
        // the value is not blank; otherwise the configured POS is used. Cash follows the same rule
        // with the salesperson's default cash box. posCode keeps the chosen code even when no card
        // matches it.
        if (d.Collection?.Tur == PelbetraTahsilatTur.KrediKarti)
        {
            string item = o.PosFromSalesperson && !string.IsNullOrWhiteSpace(S(sales!, "OnTanimliPos")) ? S(sales!, "OnTanimliPos").Trim() : o.Pos.Trim();
            posCode = item;
            pos = await Code("VisaPoslar", "PosId", "Kodu", posCode, tx, ct);
        }
        else if (d.Collection?.Tur == PelbetraTahsilatTur.Nakit)
        {
            string item = o.CashFromSalesperson && !string.IsNullOrWhiteSpace(S(sales!, "OnTanimliKasa")) ? S(sales!, "OnTanimliKasa").Trim() : o.Cash.Trim();
            posCode = item;
            pos = await Code("KasaKartlari", "ID", "KasaKodu", posCode, tx, ct);
        }
        var paymentMethod = d.Mode < 2
            ? await ErpSimpleSalesInvoiceWriter.DefaultPayment(_db, tx, Actor.Company, _timeout, ct)
            : null;
        // Numbering options are read only for invoices without a record number. The invoice counts
        // as electronic if its type is outgoing and either the customer has Efatura, or the
        // company is an e-archive user and the customer has non-null VergiNo and TckNo with at
        // least one of them non-empty. For example, Efatura true gives scope (16, 1).
        var imports = Array.Empty<ErpNumberOption>();
        if (d.Mode < 2 && string.IsNullOrEmpty(d.RecordNumber))
        {
            var eInvoice = customer?.GetValueOrDefault("Efatura") is true;
            var electronic = ErpSimpleInvoiceRules.Outgoing(d.InvoiceType)
                && (eInvoice || (company.GetValueOrDefault("EarsivKullanicisi") is true
                    && customer?.GetValueOrDefault("VergiNo") != null
                    && customer?.GetValueOrDefault("TckNo") != null
                    && (S(customer!, "VergiNo") != "" || S(customer!, "TckNo") != "")));
            var numberScope = new ErpNumberScope(Actor.Company, Actor.UserId, Actor.Department,
                electronic ? 16 : 3, electronic ? (eInvoice ? 1 : 2) : d.InvoiceType);
            imports = await ErpNumbering.Read(_db, tx, numberScope, ct, true);
        }

        var state = new PelbetraState(customer, branch, sales, warehouse, project, existing, materials, matches, seen,
            pos, posCode, paymentMethod, imports);
        var errors = new List<string>();
        Dictionary<string, object?>? customerCard = null;
        Dictionary<string, object?>? materialCard = null;
        var lines = new List<SimpleInvoiceResolvedLine>();
        // Validation runs only when nothing exists yet, so an already-recorded document yields no
        // errors, no cards and no lines.
        if (existing == null)
        {
            try
            {
                if (d.Mode < 2)
                {
                    if (d.Invoice?.Kalemler is not { Count: > 0 }) throw new ArgumentException("Fatura kalemi yok.");
                    // 1753-01-01 is the lower bound of SQL Server's datetime type.
                    if (d.Date < new DateTime(1753, 1, 1)) throw new ArgumentException("Fatura tarihi SQL tarih aralığının dışında.");
                    await ErpDocumentDateLock.Demand(_db, tx, Actor.Company, 3, d.Date, "Pelbetra faturası", _timeout, ct);
                    // && binds tighter than ||, so either a standard template with a preview or a
                    // dynamic template of this user with a preview will do.
                    if (string.IsNullOrEmpty(d.RecordNumber) && !imports.Any(n => n.Mode == "standard" && !string.IsNullOrEmpty(n.Preview)
                        || n.Mode == "dynamic" && n.UserId == Actor.UserId && !string.IsNullOrEmpty(n.Preview)))
                        throw new CardRuleException("Fatura numarası için yetkili ERP şablonu bulunamadı; numarayı elle verebilirsiniz.");
                    if (sales == null) throw new CardRuleException("Satış Tems(Plasiyer) bulunamadı: " + salespersonCode);
                    if (customer == null)
                    {
                        if (!o.CreateCustomers) throw new CardRuleException("Cari bulunamadı: " + code);
                        var ccode = d.Invoice?.CariKodu;
                        var cname = auxiliary?.Unvan ?? d.Invoice?.CariKodu;
                        // The new customer card must pass Demand with the hidden-type check, so an
                        // actor cannot create a customer it would not be able to see.
                        // ValidateNewCard then checks it against the table schema.
                        customerCard = PelbetraCards.Customer(ccode, cname, auxiliary, (int)N(sales, "PlasiyerId"), o, Actor.Company);
                        Demand(customerCard, true);
                        await ValidateNewCard("Cariler", customerCard, tx, ct);
                    }
                    if (warehouse == null) throw new CardRuleException("Ambar bulunamadı; ön tanımlı ambarı kontrol edin.");
                    if (!string.IsNullOrWhiteSpace(o.Project) && project == null) throw new CardRuleException("Proje kodu bulunamadı.");
                    // Each line is resolved through its matched material and unit. Amounts is
                    // called for its checks only, and an overflow surfaces as the
                    // ArithmeticException caught below.
                    for (int i = 0; i < d.Invoice!.Kalemler!.Count; i++)
                    {
                        var l = d.Invoice.Kalemler[i];
                        var m = materials[i] ?? throw new CardRuleException("Malzeme bulunamadı. Kod: " + l.MalzemeKodu + " Barkod: " + l.Barkod);
                        var unit = PelbetraRules.Unit(m, l.Birim);
                        var converted = new SimpleImportedInvoiceLine(l.Miktar, unit.Unit.Name, l.Fiyat, l.KdvOrani,
                            new[] { PelbetraDiscount.IskontoOrani(l), 0, 0, 0, 0, 0 }, 0, 0, 0, S(m, "Adi"), 0, "", "", unit.Unit.Sequence, unit.Unit.Factor);
                        ErpSimpleInvoiceRules.Amounts(converted);
                        lines.Add(new SimpleInvoiceResolvedLine(converted, (Dictionary<string, object?>)unit.Material, warehouse));
                    }
                }
                else if (d.Mode == 2)
                {
                    customerCard = PelbetraCards.Customer(d.Customer!.LogoKodu, d.Customer.Unvan, d.Customer, (int)N(sales!, "PlasiyerId"), o, Actor.Company);
                    Demand(customerCard, true);
                    await ValidateNewCard("Cariler", customerCard, tx, ct);
                }
                else if (d.Mode == 6)
                {
                    materialCard = PelbetraCards.Material(d.Product!, Actor.Company);
                    Demand(materialCard, false);
                    await ValidateNewCard("Malzemeler", materialCard, tx, ct);
                    // Barcode rows are validated with placeholder material id 1, because the real
                    // id exists only after the insert in Execute.
                    var barcodeSchema = await SqlRecordSchema.Read(_db, tx, "MalzemeBarkodlari", _timeout, ct);
                    foreach (var b in PelbetraCards.Barcodes(d.Product!, 1, Actor.Company))
                        SqlRecordSchema.Validate(barcodeSchema, b, true);
                }
                else
                {
                    // A credit card with an empty POS code is not an error here, whereas an empty
                    // cash code is.
                    var t = d.Collection!;
                    var effectiveDate = documentDate;
                    if (effectiveDate < new DateTime(1753, 1, 1)) throw new ArgumentException("Tahsilat tarihi SQL tarih aralığının dışında.");
                    foreach (var doc in new[] { 15, 4, 6, 8 })
                        await ErpDocumentDateLock.Demand(_db, tx, Actor.Company, doc, effectiveDate, "Pelbetra tahsilatı", _timeout, ct);
                    if (t.Tutar <= 0) throw new ArgumentException("Tahsilat tutarı sıfır veya negatif; atlandı.");
                    if (sales == null) throw new CardRuleException("Satış Tems(Plasiyer) bulunamadı: " + salespersonCode);
                    if (customer == null) throw new CardRuleException("Cari bulunamadı: " + code);
                    if (t.Tur == PelbetraTahsilatTur.Nakit && posCode == "") throw new CardRuleException("Kasa kodu boş; ön tanımlı kasa girin.");
                }
            }
            catch (ErpAccessDeniedException) { throw; }
            catch (ArgumentException e) { errors.Add(e.Message); }
            catch (CardRuleException e) { errors.Add(e.Message); }
            catch (ArithmeticException) { errors.Add("Pelbetra mali hesabı sayısal sınırı aşıyor veya hesaplanamıyor."); }
        }
        var result = new PelbetraPlan(state, customerCard, materialCard, lines.ToArray(), errors.ToArray(), company, documentDate);
        return result;
    }

    /// <summary>
    /// Validates a new card as it would be inserted. The input is copied so the caller's card is
    /// left unchanged, and the audit columns are added only when the table has them; for example, a
    /// schema without EklemeZamani leaves that key out.
    /// </summary>
    private async Task ValidateNewCard(string table, Dictionary<string, object?> input, SqlTransaction tx, CancellationToken ct)
    {
        var values = new Dictionary<string, object?>(input);
        var schema = await SqlRecordSchema.Read(_db, tx, table, _timeout, ct);
        foreach (var value in new Dictionary<string, object?>
        {
            ["EkleyenKullaniciId"] = Actor.UserId,
            ["EkleyenKullaniciAdiSoyadi"] = "Pelbetra Aktarım " + Actor.UserName + " · Web App",
            ["EklemeZamani"] = OrderImportService.Now
        })
            if (schema.Any(c => S(c, "name") == value.Key)) values[value.Key] = value.Value;
        SqlRecordSchema.Validate(schema, values, true);
    }
}
