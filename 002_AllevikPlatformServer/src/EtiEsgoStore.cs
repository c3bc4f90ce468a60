/*
 * Imports an Eti Esgo XML file into the ERP in three calls that share one open connection and the
 * import context: Read parses and previews the documents, Run with execute false builds a plan and
 * returns a protected version token, and Run with execute true checks that token and writes
 * invoices or collection receipts. Each call works inside a serializable transaction. Read and the
 * preview roll it back, and only execution commits. State is the shared lookup behind all three.
 * It resolves customer, salesperson, warehouse, payment and material rows under update/hold locks
 * and decides whether a document already exists or carries an error. Tokens are data-protected
 * JSON that bind later calls to the same scope, file, inputs and a time limit.
 */
namespace Allevik.Platform.Server;

using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

/// <summary>
/// Every method runs on the single injected connection, and the timeout is applied to each command.
/// The protector signs and unsigns the read and preview tokens.
/// </summary>
internal sealed class EtiEsgoStore(
    SqlConnection db, IntegrationImportContext context, int timeout, IDataProtector protector)
{
    /// <summary>
    /// Fingerprints an object by delegating to AccountingVoucherStore.Version. The read and preview
    /// steps compare these values to detect changed inputs or mappings.
    /// </summary>
    static string Hash(object value) => AccountingVoucherStore.Version(value);

    static string S(IReadOnlyDictionary<string, object?>? r, string key) =>
        Convert.ToString(r?.GetValueOrDefault(key)) ?? "";

    static int I(IReadOnlyDictionary<string, object?>? r, string key)
    {
        var v = r?.GetValueOrDefault(key);
        return v is null ? 0 : Convert.ToInt32(v);
    }

    static decimal N(IReadOnlyDictionary<string, object?>? r, string key)
    {
        var v = r?.GetValueOrDefault(key);
        return v is null ? 0 : Convert.ToDecimal(v);
    }

    /// <summary>
    /// Runs parameterized SQL inside the caller's transaction with the store's timeout and returns
    /// each row as a column dictionary.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction tx, string sql,
        CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(db, tx, sql, timeout, ct, args);

    /// <summary>
    /// A null row passes, so "not found" is never reported as an access error. Customer rows are
    /// checked with the customer flag set. Any other denial throws ErpAccessDeniedException, which
    /// callers either drop or let escape.
    /// </summary>
    void Demand(Dictionary<string, object?>? row, bool customer = false)
    { if (row != null && !OrderImportService.Allowed(row, context.Access, customer)) throw new ErpAccessDeniedException(); }

    /// <summary>
    /// Returns the first company row whose code column matches, and the IS NULL branch lets a null
    /// code match a null column. Table and field names are spliced into the SQL, and each call here
    /// passes literals. UPDLOCK,HOLDLOCK keep the row or the empty key range locked until the
    /// transaction ends, so a parallel import cannot insert the same code between this lookup and a
    /// later Insert.
    /// </summary>
    async Task<Dictionary<string, object?>?> Code(string table, string field, string code,
        SqlTransaction tx, CancellationToken ct)
    {
        var row = (await Rows(tx,
            $"SELECT TOP(1) * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) " +
            $"WHERE SirketKodu=@company AND ([{field}]=@code OR [{field}] IS NULL AND @code IS NULL)", ct,
            ("@company", context.Company), ("@code", code))).FirstOrDefault();
        Demand(row, table == "Cariler");
        return row;
    }

    /// <summary>
    /// The query does not filter by company, so a row from another company is rejected here as
    /// access denied rather than treated as missing.
    /// </summary>
    async Task<Dictionary<string, object?>?> SalesById(int id, SqlTransaction tx, CancellationToken ct)
    {
        var r = (await Rows(tx, "SELECT TOP(1) * FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE PlasiyerId=@id", ct,
            ("@company", context.Company), ("@id", id))).FirstOrDefault();
        if (r != null && S(r, "SirketKodu") != context.Company) throw new ErpAccessDeniedException();
        Demand(r); return r;
    }

    /// <summary>
    /// Collects everything one document needs, and Read, the preview and execution all call it.
    /// Collections are matched to an existing receipt by their reference. Invoices are matched by
    /// type, customer and number. The error text is only filled in for documents that do not exist
    /// yet.
    /// </summary>
    async Task<EtiEsgoState> State(EtiEsgoDocument d, EtiEsgoOptions o, SqlTransaction tx, CancellationToken ct)
    {
        var customer = await Code("Cariler", "Kodu", d.Customer!, tx, ct);
        Dictionary<string, object?>? existing;
        if (d.Collection)
        {
            // Collection receipts require the company check in MobileCollectionCompany. When no
            // receipt carries this reference, the reference itself must also pass
            // DemandKnownReference.
            await MobileCollectionCompany.Demand(db, tx, timeout, ct);
            var rows = await Rows(tx,
                "SELECT TOP(1) f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) " +
                "WHERE f.DigerReferansKodu=@ref AND " + MobileCollectionCompany.Predicate("f", "@company", "dbo."), ct,
                ("@ref", d.Reference), ("@company", context.Company));
            existing = rows.FirstOrDefault();
            if (existing == null)
                await MobileCollectionCompany.DemandKnownReference(db, tx, d.Reference, timeout, ct);
        }
        else
        {
            // A customer id of 0 (customer not found) matches any customer. An empty number
            // disables its branch. For example, Number "A1" with an empty DocumentNumber matches
            // No or BelgeNo equal to "A1", and with both empty nothing matches. Rows dated on the
            // document's day sort first, then the lowest BelgeId.
            var rows = await Rows(tx,
            "SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) " +
            "WHERE SirketKodu=@company AND Turu=@type AND (@customer=0 OR CariId=@customer) " +
            "AND ((@no<>N'' AND (No=@no OR BelgeNo=@no)) OR (@doc<>N'' AND (No=@doc OR BelgeNo=@doc))) " +
            "ORDER BY CASE WHEN CONVERT(date,Tarih)=@date THEN 0 ELSE 1 END,BelgeId", ct,
            ("@company", context.Company), ("@type", d.Type), ("@customer", I(customer, "CariId")),
            ("@no", (d.Number ?? "").Trim()), ("@doc", (d.DocumentNumber ?? "").Trim()), ("@date", d.Date.Date));
            existing = rows.FirstOrDefault();
            Demand(existing);
        }

        // An empty project option means no project, and no lookup is made.
        var project = o.Project == "" ? null : await Code("ProjeKodlari", "Kodu", o.Project, tx, ct);
        Dictionary<string, object?>? sales = null, warehouse = null, payment = null;
        var materials = new Dictionary<int, Dictionary<string, object?>?>();
        // The customer's own PlasiyerId gives the default salesperson. For invoices, an explicit
        // salesperson code replaces it only when that code resolves to a row.
        sales = customer?.GetValueOrDefault("PlasiyerId") == null
            ? null
            : await SalesById(I(customer, "PlasiyerId"), tx, ct);
        if (!d.Collection)
        {
            if (!string.IsNullOrEmpty(d.Salesperson))
                sales = await Code("Plasiyer", "Kodu", d.Salesperson, tx, ct) ?? sales;
            // Warehouse fallback order: the document's code, then the configured depot, then the
            // company's first warehouse with RehberSira=1 first and lowest ID next.
            warehouse = await Code("MalzemeAmbarlari", "AmbarKodu", d.Warehouse, tx, ct)
                ?? await Code("MalzemeAmbarlari", "AmbarKodu", o.Depot, tx, ct);
            warehouse ??= (await Rows(tx, "SELECT TOP(1) * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) " +
                "WHERE SirketKodu=@company ORDER BY CASE WHEN RehberSira=1 THEN 0 ELSE 1 END,ID", ct,
                ("@company", context.Company))).FirstOrDefault();
            Demand(warehouse);
            // The document's payment code wins, and the customer's OdemeKodu is used otherwise. A
            // code with no row leaves payment null.
            var paymentCode = string.IsNullOrEmpty(d.Payment)
                ? customer?.GetValueOrDefault("OdemeKodu") as string : d.Payment;
            if (paymentCode != null) payment = await Code("OdemeTipleri", "OdemeKodu", paymentCode, tx, ct);
            // Materials are keyed by position in Transactions, only for type "0" lines. A null
            // value records a missing material card.
            foreach (var (raw, index) in d.Transactions.Select((t, index) => (t, index)).Where(x => x.t.Type == "0"))
                materials[index] = await Code("Malzemeler", "Kodu", raw.Code!, tx, ct);
        }
        string error = "";
        // Later checks overwrite earlier ones, so the last failing check wins. For example, an
        // invoice with no customer and no usable lines reports the missing-lines message.
        if (existing == null)
            try
            {
                // Date locks are checked per ERP document type: 15, 8 and 4 for mode-2
                // collections, 15 and 4 for other collections, and 3 for invoices. A
                // CardRuleException from the lock becomes the document's error.
                foreach (var type in d.Collection
                    ? d.Mode == 2 ? new[] { 15, 8, 4 } : new[] { 15, 4 }
                    : new[] { 3 })
                    await ErpDocumentDateLock.Demand(
                        db, tx, context.Company, type, d.Date, "Eti Esgo", timeout, ct);
                if (customer == null && !o.CreateCustomers) error = "Cari bulunamadı; belge atlanacak.";
                if (!d.Collection && warehouse == null) error = "Şirkette kullanılabilecek ambar bulunamadı.";
                if (!d.Collection && EtiEsgoImport.Lines(d, (i, _) => materials[i] != null || o.CreateMaterials).Length == 0)
                    error = "Aktarılacak malzeme kalemi bulunamadı.";
            }
            catch (CardRuleException error0) { error = error0.Message; }
        // A default payment row is fetched only for invoices whose payment did not resolve and
        // where no code was given or creating payment terms is off.
        Dictionary<string, object?>? pendingPayment = !d.Collection && payment == null &&
            (string.IsNullOrEmpty(d.Payment) || !o.CreatePaymentTerms)
            ? await ErpSimpleSalesInvoiceWriter.DefaultPayment(db, tx, context.Company, timeout, ct) : null;
        // The salesperson id comes from the resolved salesperson row, otherwise the customer's
        // PlasiyerId, otherwise 0.
        return new(d, customer, project, sales, warehouse, payment, existing,
            sales != null ? I(sales, "PlasiyerId") : I(customer, "PlasiyerId"),
            materials, pendingPayment, error);
    }

    /// <summary>
    /// Unprotects and deserializes a token. Bad signatures, malformed JSON, a null payload and
    /// argument errors all surface as the same 409 error, which asks the user to read the file
    /// again.
    /// </summary>
    T Decode<T>(string token)
    {
        try
        {
            var payload = protector.Unprotect(token);
            return JsonSerializer.Deserialize<T>(payload) ?? throw new JsonException();
        }
        catch (Exception exc) when (exc is JsonException or CryptographicException or ArgumentException)
        { throw new CardRuleException("Eti önizlemesi geçersiz. XML dosyasını yeniden okuyun.", 409); }
    }

    /// <summary>
    /// The read fingerprint covers only the file and mode. Changing options or the selection keeps
    /// a read token valid.
    /// </summary>
    static string Source(EtiEsgoCommand i) =>
        Hash(new { i.File, i.Mode });

    /// <summary>
    /// A content string that is not valid base64 is reported as an ArgumentException, like the
    /// other input errors.
    /// </summary>
    static byte[] Bytes(OrderImportFile file)
    {
        try { return Convert.FromBase64String(file.Content); }
        catch (FormatException) { throw new ArgumentException("XML dosyası kodlaması geçersiz."); }
    }

    /// <summary>
    /// Limits: file name at most 255 chars, base64 content at most 24 MiB of text, depot and
    /// project at most 100 chars, at most 10000 selected ids with no duplicates. The method returns
    /// every parsed document, not just the selected ones, with number edits applied.
    /// </summary>
    internal EtiEsgoDocument[] Documents(EtiEsgoCommand input, out string readVersion)
    {
        if (input.Scope != context.Scope || input.File is not { Name: not null, Content: not null } ||
            input.File.Name.Length > 255 || input.File.Content.Length > 24 * 1024 * 1024 || input.Options == null ||
            input.Options.Depot == null || input.Options.Project == null ||
            input.Options.Depot.Length > 100 || input.Options.Project.Length > 100 ||
            input.Selected == null || input.Selected.Length > 10000 ||
            input.Selected.Distinct().Count() != input.Selected.Length)
            throw new ArgumentException("Eti dosyası, şirket veya aktarım seçenekleri geçersiz.");
        // Okuma adımı 2 saatlik bir ticket döndürür.
        var ticket = input.ReadVersion == ""
            ? new EtiEsgoReadTicket(context.Scope, Source(input), OrderImportService.Now, DateTime.UtcNow.AddHours(2))
            : Decode<EtiEsgoReadTicket>(input.ReadVersion);
        // A token for another scope, another file or mode, or one past its Expires value is
        // rejected with 409.
        if (ticket.Scope != context.Scope || ticket.Source != Source(input)
                || ticket.Expires < DateTime.UtcNow)
            throw new CardRuleException("Eti dosyası veya oturum değişti; dosyayı yeniden okuyun.", 409);
        // The token is re-protected on every call but keeps its original Expires, so re-issuing it
        // never extends its lifetime.
        readVersion = protector.Protect(JsonSerializer.Serialize(ticket));
        // The token's Clock is passed to the parser, so each re-parse during one read session gets
        // the same clock value.
        var all = EtiEsgoImport.Parse(Bytes(input.File), input.File.Name, input.Mode, ticket.Clock);
        // Each selected id must exist in the parsed file. Edits must have unique ids, a non-null
        // number of at most 1000 chars, and point to a parsed document.
        if (input.Selected.Any(id => !all.Any(d => d.Id == id)) ||
            input.Edits is { Length: > 10000 } ||
            (input.Edits is { } edits1 && (edits1.DistinctBy(e => e.Id).Count() != edits1.Length ||
            edits1.Any(e => e.Number is not { Length: <= 1000 } || !all.Any(d => d.Id == e.Id)))))
            throw new ArgumentException("Eti belge seçimi veya numara düzenlemesi geçersiz.");
        return all.Select(d => input.Edits?.FirstOrDefault(e => e.Id == d.Id) is { } edit
            ? d with { Number = edit.Number }
            : d).ToArray();
    }

    /// <summary>
    /// Previews every parsed document, not only the selected ones. Documents the user may not see
    /// are left out of the rows without an error.
    /// </summary>
    internal async Task<object> Read(EtiEsgoCommand input, CancellationToken ct)
    {
        var docs = Documents(input, out var readVersion);
        using var tx = db.BeginTransaction(IsolationLevel.Serializable);
        var rows = new List<object>();
        foreach (var d in docs) try
        {
            var s = await State(d, input.Options, tx, ct);
            rows.Add(View(s, input.Options));
        }
        catch (ErpAccessDeniedException) { /* Bu kullanıcı belgenin cari kartını göremez. */ }
        // Ne okuma ne de önizleme belge ya da numara alır.
        await tx.RollbackAsync(ct);
        return new
        {
            readVersion,
            rows,
            message = $"{rows.Count} belge okundu.",
        };
    }

    /// <summary>
    /// Builds the preview row. due is the existing record's total (TOPLAM for receipts, GenelToplam
    /// for invoices), or 0 when nothing exists yet, and it is compared with the file's SourceTotal.
    /// </summary>
    static object View(EtiEsgoState s, EtiEsgoOptions options)
    {
        var d = s.Source;
        var due = d.Collection ? N(s.Existing, "TOPLAM") : N(s.Existing, "GenelToplam");
        var lines = EtiEsgoImport.Lines(d, (i, _) =>
            s.Materials.GetValueOrDefault(i) != null || options.CreateMaterials);
        // The general discount comes from the first type "2" transaction with detail level "1".
        // When it is positive, it replaces every type "0" line's discount, rounded to 2 places
        // away from zero, so 12.345 becomes 12.35.
        var general = EtiEsgoImport.Number(d.Transactions
            .FirstOrDefault(t => t.Type == "2" && t.DetailLevel == "1")?.Discount);
        var rows = d.Transactions.Select((t, i) => new
        {
            line = i + 1, t.Type, t.Code,
            Quantity = EtiEsgoImport.Number(t.Quantity), Price = EtiEsgoImport.Number(t.Price),
            Total = EtiEsgoImport.Number(t.Total),
            Discount = t.Type == "0" && general > 0
                ? decimal.Round(general, 2, MidpointRounding.AwayFromZero) : EtiEsgoImport.Number(t.Discount),
            Vat = EtiEsgoImport.Number(t.Vat), VatAmount = EtiEsgoImport.Number(t.VatAmount),
            VatBase = EtiEsgoImport.Number(t.VatBase), t.Unit, t.SourceIndex,
            ExpectedQuantity = EtiEsgoImport.Number(t.Quantity),
            ExpectedPrice = EtiEsgoImport.Number(t.Price),
            ExpectedDiscount = t.Type == "0" && general > 0
                ? decimal.Round(general, 2, MidpointRounding.AwayFromZero) : EtiEsgoImport.Number(t.Discount),
            ExpectedVat = EtiEsgoImport.Number(t.Vat), Raw = t,
        });
        // missingMaterials lists transaction indexes without a material card, and only when card
        // creation is off.
        return new
        {
            d, totalMatches = d.Collection || s.Existing == null,
            alreadyExists = s.Existing != null, Error = s.Error,
            customerName = s.Customer == null ? d.CustomerName : S(s.Customer, "Adi"),
            due, differenceFromSource = due - d.SourceTotal, lines = lines,
            transactions = rows,
            missingMaterials = s.Materials
                .Where(p => p.Value == null && !options.CreateMaterials).Select(p => p.Key),
        };
    }

    /// <summary>
    /// Run needs a read token. Preview (execute false) returns a version token valid for 15 minutes
    /// that holds the input hash, the plan hash and a nonce. Execution needs Confirmed plus that
    /// token, and it recomputes both hashes. Any change in input, ERP mappings, context or company
    /// between preview and execution gives 409.
    /// </summary>
    internal async Task<object> Run(EtiEsgoCommand input, Dictionary<string, object?> company,
        bool execute, CancellationToken ct, Func<CancellationToken, Task> authorize)
    {
        if (input.ReadVersion == "") throw new ArgumentException("Önce Eti XML dosyasını listeleyin.");
        var all = Documents(input, out var readVersion);
        if (input.Selected.Length == 0)
            throw new ArgumentException("Aktarılacak belgeleri seçin.");
        if (execute && (!input.Confirmed || input.ReadVersion == ""))
            throw new ArgumentException("Eti aktarım önizlemesi ve açık onay gereklidir.");
        // Unlike the read fingerprint, this hash covers options, selection, edits and the read
        // token.
        var source = Hash(new { input.Scope, input.File, input.Mode, input.Options,
            input.Selected, input.ReadVersion, input.Edits });
        // The ticket is decoded only on execution and stays null during preview.
        EtiEsgoTicket ticket = execute ? Decode<EtiEsgoTicket>(input.Version) : null!;
        if (ticket != null && (ticket.Scope != context.Scope || ticket.Input != source
            || ticket.Expires < DateTime.UtcNow))
            throw new CardRuleException("Eti önizlemesinin girdileri veya kapsamı değişti.", 409);

        using var tx = db.BeginTransaction(IsolationLevel.Serializable);
        // The preview's nonce becomes the marker on execution, so retries of one preview share a
        // marker. A preview makes a new nonce. marker[9..] strips the 9-character "EtiBatch:"
        // prefix before it is stored.
        var marker = "EtiBatch:" + (ticket?.Nonce ?? Guid.NewGuid().ToString("N"));
        if (execute)
        {
            // Takes an exclusive application lock on company plus marker, owned by the transaction
            // and waiting up to 15 seconds. A negative result throws error 51000. The lock is held
            // until commit or rollback, so two executions of one preview run one after the other.
            await using (var gate = new SqlCommand("DECLARE @r int;" +
                "EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;" +
                "IF @r<0 THROW 51000,'Eti busy',1;", db, tx))
            {
                gate.CommandTimeout = timeout;
                gate.Parameters.AddWithValue("@key", context.Company + ":" + marker);
                await gate.ExecuteNonQueryAsync(ct);
            }
            // Başarılı aktarım ERP loguna işlenir; aynı işaretli kayıt varsa aktarım tekrar oynatılmaz.
            var applied = await Rows(tx, "SELECT TOP(1) ID FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) " +
                "WHERE SirketKodu=@company AND KullaniciId=@user " +
                "AND Header=N'Web App · Eti Esgo aktarım tamamlandı' " +
                "AND CHARINDEX(@marker,Details)>0", ct,
                ("@company", context.Company), ("@user", context.UserId), ("@marker", marker));
            // A matching log row means this marker was already committed, so the call returns
            // before anything is written.
            if (applied.Count > 0)
            {
                await tx.RollbackAsync(ct);
                return new { ok = true, message = "Bu aktarım daha önce tamamlandı; tekrar kayıt oluşturulmadı." };
            }
        }
        var states = new List<EtiEsgoState>();
        // States are built only for the selected documents, in file order.
        foreach (var d in all.Where(d => input.Selected.Contains(d.Id)))
            states.Add(await State(d, input.Options, tx, ct));
        var plan = Hash(new { states, context, company });
        if (!execute)
        {
            var version = protector.Protect(JsonSerializer.Serialize(new EtiEsgoTicket(
                context.Scope, source, plan, marker[9..], DateTime.UtcNow.AddMinutes(15))));
            await tx.RollbackAsync(ct);
            return new { Version = version, readVersion, rows = states.Select(s => View(s, input.Options)),
                message = $"{states.Count} seçili belge önizlendi." };
        }
        // A plan that differs from the preview means lookups or settings changed since the user
        // confirmed.
        if (ticket.Plan != plan)
            throw new CardRuleException("Eti ERP eşlemeleri veya mali ayarlar değişti. Yeniden önizleyin.", 409);
        // Authorization is checked here, before any writes, and again just before commit.
        await authorize(ct);
        var results = new List<object>();
        // Yarım yazılan fatura savepoint ile geri alınır.
        var successful = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // carry holds a salesperson code for collections. It starts as "ETI" and keeps the last
        // value set by an earlier collection, so a customer with no salesperson inherits the
        // previous one.
        var carry = "ETI";
        foreach (var item in states)
        {
            var state = item;
            var d = state.Source;
            if (state.Existing != null || (!d.Collection && d.HasNumber && successful.Contains(d.BatchKey)))
            {
                results.Add(new { Id = d.Id, Ok = true, Skipped = true,
                    Message = "Belge zaten kayıtlı veya dosyada tekrar ediyor." });
                continue;
            }
            if (state.Error != "")
            {
                results.Add(new { Id = d.Id, Ok = false, Message = state.Error });
                continue;
            }
            // Each document gets a savepoint. The caught exception types roll back only that
            // document's writes. Other exceptions, such as SQL or access errors, leave the loop,
            // and the transaction is disposed without a commit.
            tx.Save("EtiDocument");
            try
            {
                if (!d.Collection)
                {
                    // Invoice state is recomputed because an earlier document in this run may have
                    // created the same invoice.
                    state = await State(d, input.Options, tx, ct);
                    if (state.Existing != null)
                    {
                        results.Add(new { d.Id, Ok = true, Skipped = true,
                            Existing = new { total = N(state.Existing, "GenelToplam") },
                            Message = "Belge önceki satırda kaydedildi; tekrar aktarılmadı." });
                        continue;
                    }
                }
                // The customer is looked up again because an earlier document in this run may have
                // created it.
                var customer = await Code("Cariler", "Kodu", d.Customer!, tx, ct);
                if (customer != null && d.Collection && customer.GetValueOrDefault("PlasiyerId") != null)
                {
                    var sales = await SalesById(I(customer, "PlasiyerId"), tx, ct);
                    if (sales != null) carry = S(sales, "Kodu");
                }
                if (customer == null)
                {
                    // A new customer gets the file's customer name for collections but its code
                    // for invoices.
                    if (!input.Options.CreateCustomers) throw new CardRuleException("Cari bulunamadı; belge atlandı.", 409);
                    var values = new Dictionary<string, object?>
                    { ["Kodu"] = d.Customer, ["Adi"] = d.Collection ? d.CustomerName : d.Customer,
                      ["SirketKodu"] = context.Company, ["Aktif"] = true, ["Turu"] = 0 };
                    if (state.Project != null) values["ProjeId"] = I(state.Project, "Id");
                    customer = await Insert("Cariler", "CariId", values, tx, ct);
                }
                object result;
                if (d.Collection)
                {
                    var rep = await Code("Plasiyer", "Kodu", carry, tx, ct);
                    var collected = await Rows(tx,
                        "SELECT TOP(1) f.ID FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) " +
                    "WHERE f.DigerReferansKodu=@ref AND " + MobileCollectionCompany.Predicate("f", "@company", "dbo."), ct,
                    ("@company", context.Company), ("@ref", d.Reference));
                    // The reference is checked again under lock, so a receipt already saved
                    // returns replayed instead of a duplicate.
                    if (collected.Count > 0) result = new { replayed = true };
                    else result = await SaveCollection(
                    d, input.Options, customer, carry, rep, tx, ct);
                }
                else
                {
                    var payment = string.IsNullOrEmpty(d.Payment)
                        ? customer?.GetValueOrDefault("OdemeKodu") is string code
                            ? await Code("OdemeTipleri", "OdemeKodu", code, tx, ct)
                            : null
                        : await Code("OdemeTipleri", "OdemeKodu", d.Payment, tx, ct);
                    // Creates the payment term only when the file names a code and creation is on.
                    // The days are parsed from the code, so "30" gives 30 and a non-numeric code
                    // gives 0.
                    if (payment == null && !string.IsNullOrEmpty(d.Payment) && input.Options.CreatePaymentTerms)
                        payment = await Insert("OdemeTipleri", "ID", new Dictionary<string, object?>
                        { ["OdemeKodu"] = d.Payment, ["Aciklama"] = d.Payment,
                          ["Gun"] = PaymentDays(d.Payment), ["SirketKodu"] = context.Company }, tx, ct);
                    // Holds only the materials that were found or created. Lines are filtered by
                    // this map, so lines without a card drop out of the invoice.
                    var mapped = new Dictionary<int, Dictionary<string, object?>>();
                    foreach (var (raw, index) in d.Transactions.Select((raw, index) => (raw, index))
                        .Where(x => x.raw.Type == "0"))
                    {
                        var row = await Code("Malzemeler", "Kodu", raw.Code!, tx, ct);
                        if (row == null && input.Options.CreateMaterials)
                        {
                            // CardVat gives the pair written as the card's sales and purchase VAT.
                            var vat = EtiEsgoImport.CardVat(raw.Vat);
                            row = await Insert("Malzemeler", "MalzemeId", new()
                            {
                                ["Kodu"] = raw.Code, ["Adi"] = raw.Code, ["SirketKodu"] = context.Company,
                                ["Aktif"] = true, ["Turu"] = 0,
                                ["Kdv"] = vat.Item1, ["AlisKdv"] = vat.Item2,
                                ["Brm1"] = string.IsNullOrWhiteSpace(raw.Unit) ? string.Empty : raw.Unit,
                                ["Brm2"] = "", ["Brm2Carpan"] = 1m, ["Brm3Carpan"] = 1m,
                                ["Brm1BrutKg"] = 0m, ["Brm1NetKg"] = 0m, ["Brm1Hacim"] = 0m, ["Brm2BrutKg"] = 0m,
                                ["Brm2NetKg"] = 0m, ["Brm2Hacim"] = 0m, ["Brm3BrutKg"] = 0m, ["Brm3NetKg"] = 0m,
                                ["Brm3Hacim"] = 0m, ["AltKategorikodu"] = "", ["Ozelkod1"] = "Eti Aktarım",
                            }, tx, ct);
                        }
                        if (row != null) mapped[index] = row;
                    }
                    var erp = await new ErpSimpleSalesInvoiceWriter(db, new(
                        context.Company, context.UserId, context.LoginName,
                        context.UserName, context.Department), timeout).Write(
                    new SimpleInvoiceDocument(d.RecordNumber, d.RecordReference, d.Date,
                        d.Due, d.Description ?? "", 1, 1, [.. EtiEsgoImport.Lines(
                            d, (i, _) => mapped.ContainsKey(i)).Select(l => new SimpleInvoiceResolvedLine(
                            new SimpleImportedInvoiceLine(l.Quantity, l.Unit, l.Price, l.Vat,
                                l.Discounts, 0m, 0m, 0m, "", 0m, "", "", 0, null), mapped[l.TransactionIndex], null))],
                        "Eti Esgo fatura aktarımı", d.Type, I(payment, "ID"),
                        state.SalespersonId, I(state.Project, "Id"), false, 0, false, true),
                    customer, state.Warehouse, company, tx, ct);
                    result = erp;
                }
                // The batch key is recorded only after a successful write, so a failed invoice
                // does not block a later repeat of it.
                if (!d.Collection && d.HasNumber) successful.Add(d.BatchKey);
                results.Add(new { d.Id, Ok = true, Result = result, Message = "Aktarıldı." });
            }
            catch (Exception error) when (error is CardRuleException or ArgumentException or ArithmeticException)
            { tx.Rollback("EtiDocument"); results.Add(new { d.Id, Ok = false,
                Message = error is ArithmeticException ? "ERP sayısal aralığı aşıldı." : error.Message }); }
        }
        // The completion log carries the marker and is written in the same transaction. Once
        // committed, it makes later retries return early. It uses type 15 for modes 2 and 3 and
        // type 3 otherwise.
        await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.LoginName,
            input.Mode is 2 or 3 ? 15 : 3, 0, 0,
            "Eti Esgo aktarım tamamlandı", true, ct, false, null, marker, null, null);
        await authorize(ct);
        await tx.CommitAsync(ct);
        return new { Ok = false, results, message = "Eti aktarımı sonuçlandı; belge bazında sonuçları kontrol edin." };
    }

    /// <summary>
    /// Parses the code as a day count under tr-TR. Text or an overflowing value gives 0.
    /// </summary>
    static int PaymentDays(string code)
    {
        try { return Convert.ToInt32(code, CultureInfo.GetCultureInfo("tr-TR")); }
        catch (Exception error) when (error is FormatException or OverflowException) { return 0; }
    }

    /// <summary>
    /// Before validation, every non-nullable, non-identity column missing from values is filled
    /// from PanoramaEntityDefaults. This changes the caller's dictionary. Customer and material
    /// cards go through ErpImportedCardStore, and other tables through SqlRecordWriter with key 0.
    /// The new row is read back by id, and Single throws unless exactly one row comes back.
    /// </summary>
    async Task<Dictionary<string, object?>> Insert(string table, string key, Dictionary<string, object?> values,
        SqlTransaction tx, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(db, tx, table, timeout, ct);
        if (PanoramaEntityDefaults.Tables.TryGetValue(table, out var defaults))
            foreach (var column in schema)
            {
                var name = S(column, "name");
                if (column["nullable"] is bool nullable && !nullable
                    && (column["identityColumn"] is not bool identity || !identity))
                {
                    if (!values.ContainsKey(name) && defaults.TryGetValue(name, out var value))
                        values[name] = value;
                }
            }
        Demand(values, table == "Cariler");
        SqlRecordSchema.Validate(schema, values, true);
        int id = (table is "Cariler" or "Malzemeler"
            ? await ErpImportedCardStore.Insert(db, tx, table, key, values, context.Company,
                context.UserId, context.LoginName, timeout, ct)
            : await SqlRecordWriter.Write(db, tx, table, key, 0, values, timeout, ct));
        if (table == "OdemeTipleri")
            await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.LoginName,
                0, 0, id, "Eti Esgo ödeme tanımı açıldı", true, ct, false);
        var rows = await Rows(tx, $"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id", ct, ("@id", id));
        return rows.Single();
    }

    /// <summary>
    /// Writes a receipt header, then one detail row linked through FISID. Mode 2 is written as card
    /// collection (TURKOD "2") and other modes as cash (TURKOD "1").
    /// </summary>
    async Task<object> SaveCollection(EtiEsgoDocument d, EtiEsgoOptions options,
        Dictionary<string, object?> customer, string carry, Dictionary<string, object?>? sales, SqlTransaction tx,
        CancellationToken ct)
    {
        var header = new Dictionary<string, object?>
        {
            ["SirketKodu"] = context.Company, ["KONUMLONG"] = 0m,
            ["ACIKLAMA"] = Cut(d.Description + " " + d.CustomerName, 499),
            ["AKTARIMZAMAN"] = OrderImportService.Now, ["TARIH"] = d.Date,
            ["STKOD"] = carry, ["SUBEKODU"] = 0, ["CARIKOD"] = customer.GetValueOrDefault("Kodu"),
            ["CariZiyaretId"] = 0, ["MAKBUZNO"] = Cut(d.Number, 49), ["DURUMU"] = 1, ["FISNO"] = d.Number,
            ["DigerReferansKodu"] = d.Reference, ["TOPLAM"] = d.SourceTotal, ["PROJEKODU"] = options.Project,
        };
        var fisId = I(await Insert("ST_TABLO_TAHSILATFIS", "ID", header, tx, ct), "ID");
        var detail = new Dictionary<string, object?>
        {
            ["ODEMEYER"] = "", ["NETSISFISNO"] = d.Reference, ["SERINO"] = "", ["BANKA"] = "", ["FISID"] = fisId,
            ["TUTAR"] = d.SourceTotal, ["SENETNO"] = "", ["TURKOD"] = d.Mode == 2 ? "2" : "1",
            ["TUR"] = d.Mode == 2 ? "Kredi Kartı Tahsilat" : "Nakit Tahsilat",
            ["SENEDEIST"] = 0, ["VADE"] = d.Date, ["HESAPNO"] = "", ["VISAONAYKODU"] = "", ["BANKAKOD"] = "",
        };
        // The POS code is copied only for mode 2 with DefaultPos on, a non-empty carry code and a
        // salesperson POS value, cut to 50 chars.
        if (d.Mode == 2 && options.DefaultPos && carry != "" && S(sales, "OnTanimliPos") != "")
            detail["VISAPOSKODU"] = Cut(S(sales, "OnTanimliPos"), 50);
        await Insert("ST_TABLO_TAHSILATDETAY", "ID", detail, tx, ct);
        await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.LoginName,
            15, 0, fisId, "Eti Esgo tahsilat aktarımı", true, ct, false);
        // Reads the total back with a company filter. No row is reported as access denied.
        var outputRows = await Rows(tx, "SELECT TOPLAM FROM dbo.ST_TABLO_TAHSILATFIS WHERE ID=@id AND SirketKodu=@company", ct,
            ("@id", fisId), ("@company", context.Company));
        var savedHeader = outputRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return new { fisId, total = N(savedHeader, "TOPLAM") };
    }

    /// <summary>
    /// Null becomes "", and longer text is cut to n chars, so Cut("abcdef", 4) gives "abcd".
    /// </summary>
    internal static string Cut(string? s, int n) => (s ?? "").Length <= n ? s ?? "" : s![..n];
}
