/*
 * Stages and writes VisionPlus sales documents (invoice, dispatch note or a third mode) into the
 * ERP database for one company and actor. Every entry point opens a serializable transaction and
 * calls Plan, which locks and checks any existing ERP document with the same number. Plan also
 * resolves customer, salesperson, warehouse, materials and document number, then builds and
 * schema-validates a record graph, turning rule failures into messages. Preview stores the plan's
 * Version in a snapshot that is serialized and protected into a ticket; Refresh, Edit, Execute and
 * NativeRequest reopen that ticket, plan again and compare Versions. Only Execute writes: it
 * inserts staged cards, writes the graph, consumes the numbering counter and logs the ticket's
 * nonce, all under a per-company application lock.
 */
using Microsoft.AspNetCore.DataProtection;

namespace Allevik.Platform.Server;

/// <summary>
/// Every method begins its own transaction on the shared connection. The hash of authority and
/// connectionVersion are stamped into each snapshot, so a ticket stops opening once either changes.
/// </summary>
sealed class VisionPlusStore(Microsoft.Data.SqlClient.SqlConnection db, IntegrationExportContext authority, Dictionary<string, object> company, int timeout, Microsoft.AspNetCore.DataProtection.IDataProtector protector, string connectionVersion)
{
    private IntegrationImportContext Actor => authority.Actor;
    /// <summary>
    /// Hash of the export context, compared in Open so a ticket issued under one scope is refused
    /// under another.
    /// </summary>
    private string Authority => IntegrationRecordValues.Hash(authority);
    /// <summary>
    /// A new instance is built on each read, stamping company, department, user label and the
    /// import clock on the records it is passed to.
    /// </summary>
    private Application.ImportedRecordActor RecordActor => new(Actor.Company, Actor.Department, Actor.UserId, WebAppAudit.UserLabel(Actor.UserName), OrderImportService.Now);
    private static string S(System.Collections.Generic.IReadOnlyDictionary<string, object> r, string k) => IntegrationRecordValues.S(r, k);
    /// <summary>
    /// Casts the numeric value to int; used for ids and small codes such as Turu.
    /// </summary>
    private static int I(System.Collections.Generic.IReadOnlyDictionary<string, object> r, string k) => (int)IntegrationRecordValues.N(r, k);
    private Task<List<Dictionary<string, object>>> Rows(string sql, Microsoft.Data.SqlClient.SqlTransaction tx, CancellationToken ct, params (string, object)[] args) => SqlRowReader.Read(db, tx, sql, timeout, ct, args);
    /// <summary>
    /// Throws ErpAccessDeniedException when the row belongs to another company or falls outside the
    /// actor's visible scope. With customer set, it also throws when the actor is restricted and
    /// the row's Turu is a hidden type. A denial aborts the whole operation instead of becoming a
    /// plan error.
    /// </summary>
    private void Demand(System.Collections.Generic.IReadOnlyDictionary<string, object> row, bool customer = false) { if (S(row, "SirketKodu") != Actor.Company || !IntegrationExportScope.Visible(row, Actor.Access, authority.AllowHidden) || customer && !Actor.Access.Unrestricted && Actor.Access.HiddenTypes.Contains((short)I(row, "Turu"))) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Returns the company's first row, ordered by key, whose field equals value. UPDLOCK and
    /// HOLDLOCK keep that row and the matching range fixed until commit. Table and column names are
    /// spliced into the SQL in brackets and come only from literals in this class. Rows from
    /// Cariler go through the customer check of Demand.
    /// </summary>
    private async Task<Dictionary<string, object>?> Find(string table, string key, string field, object value, Microsoft.Data.SqlClient.SqlTransaction tx, CancellationToken ct) { var row = (await Rows($"SELECT TOP(1) * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@value ORDER BY [{key}]", tx, ct, ("@company", Actor.Company), ("@value", value))).SingleOrDefault(); if (row != null) Demand(row, table == "Cariler"); return row; }
    /// <summary>
    /// Rejects with 409 a ticket that is null, was issued under another authority hash or
    /// connection version, or is past its Unix expiry. Snapshots made by Refresh and Edit keep
    /// Preview's two-hour expiry. Tickets that fail to unprotect or to parse get a separate 409
    /// asking to list again.
    /// </summary>
    private VisionPlusSnapshot Open(string ticket) { try { var value = System.Text.Json.JsonSerializer.Deserialize<VisionPlusSnapshot>(protector.Unprotect(ticket)); if (value == null || value.Authority != Authority || value.ConnectionVersion != connectionVersion || value.Expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new Application.CardRuleException("VisionPlus listesini yeniden yükleyin; kapsam, bağlantı veya süre değişti.", 409); return value; } catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException) { throw new Application.CardRuleException("VisionPlus seçimi geçersiz; yeniden listeleyin.", 409); } }
    /// <summary>
    /// Checks a ticket without writing. Returns null when the document already exists, and throws
    /// 409 when the Version moved or the plan has errors. Otherwise returns the stored document and
    /// whether a new customer card would be created.
    /// </summary>
    internal async Task<(Application.VisionPlusDocument Document, bool NewCustomer)?> NativeRequest(VisionPlusExecute input, CancellationToken ct)
    {
        var snapshot = Open(input.Ticket);
        using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var plan = await Plan(snapshot.Document, snapshot.Options, snapshot.Number, tx, ct);
        // An existing document is not an error here: commit releases the read locks and the caller
        // gets null.
        if (plan.State.Existing.Count > 0) { await tx.CommitAsync(ct); return null; }
        if (plan.Version != snapshot.State) throw new Application.CardRuleException("VisionPlus eşlemeleri değişti; yenileyin.", 409);
        if (plan.Errors.Length != 0) throw new Application.CardRuleException(string.Join(" · ", plan.Errors), 409);
        await tx.CommitAsync(ct);
        return (snapshot.Document, plan.NewCustomer != null);
    }
    /// <summary>
    /// Shapes a plan into the response model; the protected snapshot goes out as ticket2, while
    /// ticket carries only the nonce.
    /// </summary>
    private object View(VisionPlusSnapshot snapshot, VisionPlusPlan plan)
    {
        var d = snapshot.Document;
        var exists = plan.State.Existing.Count > 0;
        // Joins the non-empty labels with " · "; for example, a missing salesperson plus an
        // existing invoice give two labels, and empty entries are dropped by the Where.
        var warnings = string.Join(" · ", new[] { plan.State.Sales == null ? "Satış Tems(Plasiyer) bulunamadı" : "", exists ? d.Mode == 0 ? "Fatura kayıtlı" : "İrsaliye kayıtlı" : "", plan.State.ListedCustomer == null ? "Cari bulunamadı" : "", plan.Errors.Length != 0 ? "Kontrol gerekiyor" : "" }.Where(v => v != ""));
        // For a duplicate, suggestedNumber is the No of the first existing header, since Existing
        // adds each header before its child rows. hold is set for a duplicate or any error.
        // listedDocumentType and unknownTypeValue map mode 0 to 8 and mode 1 to 18;
        // unknownTypeValue maps other modes to 16, the Turu codes Plan uses when checking a manual
        // number.
        return new
        {
            ticket = snapshot.Nonce,
            mode = d.Mode,
            number = d.Number,
            suggestedNumber = exists ? S(plan.State.Existing[0], "No") : plan.Number,
            documentNumber = d.DocumentNumber,
            date = d.Date,
            currency = d.Currency,
            description = d.Description,
            time = d.Time,
            customerCode = d.CustomerCode,
            customerName = d.CustomerName,
            taxNumber = d.TaxNumber,
            catalog = plan.State.ListedCustomer != null,
            listedDocumentType = d.Mode == 1 ? 18 : 8,
            documentLabel = d.Mode == 1 ? "İrsaliye" : "Fatura",
            unknownTypeValue = d.Mode == 0 ? 8 : d.Mode == 1 ? 18 : 16,
            salesperson = d.Salesperson,
            salespersonName = S(plan.State.Sales!, "Adi"),
            payment = d.Payment,
            grossAmount = d.Gross,
            netAmount = d.Net,
            discountAmount = d.Discount,
            vatAmount = d.Vat,
            duplicate = exists,
            errors = plan.Errors,
            warnings = plan.Warnings,
            warning = warnings,
            hold = exists || plan.Errors.Length != 0,
            details = Application.ErpImportPresentation.Value(d.Lines),
            ticket2 = protector.Protect(System.Text.Json.JsonSerializer.Serialize(snapshot))
        };
    }
    /// <summary>
    /// Plans with automatic numbering, then issues a snapshot holding the plan's Version as State,
    /// a random nonce and an expiry two hours ahead. The transaction only holds planning locks;
    /// nothing is written.
    /// </summary>
    internal async Task<object> Preview(Application.VisionPlusDocument doc, VisionPlusOptions options, CancellationToken ct)
    {
        using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var plan = await Plan(doc, options, null, tx, ct);
        var snapshot = new VisionPlusSnapshot(doc, options, plan.Version, Authority, connectionVersion, null, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds());
        await tx.CommitAsync(ct);
        return View(snapshot, plan);
    }
    /// <summary>
    /// Plans the ticket's document again and adopts the new Version as State without comparing it.
    /// reauthorize runs before commit; if it throws, the transaction is disposed uncommitted.
    /// </summary>
    internal async Task<object> Refresh(VisionPlusExecute input, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        var snapshot = Open(input.Ticket);
        using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var plan = await Plan(snapshot.Document, snapshot.Options, snapshot.Number, tx, ct);
        snapshot = snapshot with { State = plan.Version };
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return View(snapshot, plan);
    }
    /// <summary>
    /// Changes the snapshot's document number. Refuses when the document now exists or the Version
    /// moved since the ticket was issued, so an edit never silently absorbs other changes.
    /// </summary>
    internal async Task<object> Edit(VisionPlusEdit input, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        // Null is rejected; an empty string is allowed and returns the snapshot to automatic
        // numbering.
        if (input.Number == null) throw new ArgumentException("Kayıt numarası geçersiz.");
        var snapshot = Open(input.Ticket);
        using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var plan = await Plan(snapshot.Document, snapshot.Options, snapshot.Number, tx, ct);
        if (plan.State.Existing.Count > 0 || plan.Version != snapshot.State) throw new Application.CardRuleException("VisionPlus eşlemeleri değişti; yenileyin.", 409);
        // Only a number differing from the current plan's is stored, and "" becomes null.
        // Resubmitting the suggested number leaves the snapshot on automatic numbering, so Execute
        // still consumes the counter.
        if (input.Number != plan.Number) snapshot = snapshot with { Number = input.Number == "" ? null : input.Number };
        // Planned again so a manual number is checked against documents of the same Turu and the
        // 50-character limit, and its Version becomes the new State.
        plan = await Plan(snapshot.Document, snapshot.Options, snapshot.Number, tx, ct);
        snapshot = snapshot with { State = plan.Version };
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return View(snapshot, plan);
    }
    /// <summary>
    /// Order matters. The application lock serializes imports per company, and the replay and
    /// duplicate checks come before the Version comparison so a repeated submit reports a skip
    /// rather than a conflict. Cards are inserted only once the plan has no errors.
    /// </summary>
    internal async Task<object> Execute(VisionPlusExecute input, Func<CancellationToken, Task> reauthorize, CancellationToken ct, Application.VisionPlusDocument? nativeRefresh = null)
    {
        var snapshot = Open(input.Ticket);
        var d = snapshot.Document;
        using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // sp_getapplock waits up to 15000 ms for an exclusive lock owned by the transaction, so
        // commit or rollback releases it; a negative result means it was not granted.
        var locked = await Rows("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;SELECT @r result", tx, ct, ("@resource", "Web App:VisionPlus:" + Actor.Company));
        if (I(locked.Single(), "result") < 0) throw new Application.CardRuleException("Başka bir VisionPlus aktarımı sürüyor.", 409);
        var nonce = "VisionPlus:" + snapshot.Nonce;
        // Execute appends this nonce to its log text, so a match by the same user marks the ticket
        // as already executed.
        var replay = await Rows("SELECT TOP(1) KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND Header LIKE N'Web App%' AND Details LIKE @nonce", tx, ct, ("@company", Actor.Company), ("@user", Actor.UserId), ("@nonce", "%" + nonce + "%"));
        var plan = await Plan(d, snapshot.Options, snapshot.Number, tx, ct);
        // Duplicates still reauthorize and commit, and return processed with duplicate set rather
        // than an error.
        if (plan.State.Existing.Count > 0 || replay.Count > 0)
        {
            await reauthorize(ct);
            await tx.CommitAsync(ct);
            return new { processed = true, duplicate = true, message = d.Number + " · ERP’de kayıtlı; atlandı." };
        }
        if (plan.Version != snapshot.State) throw new Application.CardRuleException("VisionPlus eşlemeleri veya numarası değişti. Yeniden önizleyin.", 409);
        if (plan.Errors.Length != 0) throw new Application.CardRuleException(string.Join(" · ", plan.Errors), 409);
        // The replacement document is planned again; only its errors are checked, not its Version.
        if (nativeRefresh != null)
        {
            d = nativeRefresh;
            plan = await Plan(d, snapshot.Options, snapshot.Number, tx, ct);
            if (plan.Errors.Length != 0) throw new Application.CardRuleException(string.Join(" · ", plan.Errors), 409);
        }
        var state = plan.State;
        // With no errors, Plan leaves Customer null only when it staged NewCustomer, so this
        // insert runs in exactly that case and returns the row with its new CariId.
        var customer = state.Customer ?? await Insert("Cariler", "CariId", plan.NewCustomer!);
        var materials = new Dictionary<string, Dictionary<string, object>>(state.Materials);
        // Two codes can share one staged dictionary when Plan reuses a projected card, so inserts
        // are keyed by reference. Each staged card is written once, and all its codes point to the
        // same row.
        var created = new Dictionary<Dictionary<string, object>, Dictionary<string, object>>(ReferenceEqualityComparer.Instance);
        foreach (var pair in plan.NewMaterials)
        {
            if (!created.TryGetValue(pair.Value, out var row))
            {
                row = await Insert("Malzemeler", "MalzemeId", pair.Value);
                created[pair.Value] = row;
            }
            materials[pair.Key] = row;
        }
        // Rebuilds the lines with real MalzemeId values; Plan used placeholder ids for unsaved
        // materials. A blank unit forces factor 1.
        var lines = d.Lines.Select(l =>
        {
            var material = materials[l.Code];
            var request = new Application.InvoiceLineInput(0, I(material, "MalzemeId"), l.Unit ?? "", l.Quantity, l.Price, l.Vat, new[] { l.Discount1, l.Discount2, 0, 0, 0, 0 }, "", 0, string.IsNullOrWhiteSpace(l.Unit) ? 1 : l.Factor);
            return new Application.VisionPlusResolvedLine(l, material, Application.InvoiceUnits.Resolve(material, request));
        }).ToArray();
        // Graph is non-null whenever the plan has no errors, because the try either reaches the
        // Build or records an error; the planned due date is reused.
        var due = (DateTime)plan.Graph!.Records[0].Values["Vade"];
        // Built again because customer and material ids are now real rows instead of the
        // placeholder CariId 1 used in Plan.
        var graph = Application.VisionPlusFinancialRules.Build(d, plan.Number, due, customer, I(state.Branch!, "CariSubeId"), I(state.Sales!, "PlasiyerId"), state.Warehouse ?? new(), company, lines, RecordActor);
        if (state.Payment != null && d.Mode == 0) graph.Records[0].Values["OdemeGun"] = state.Payment["Gun"];
        // ids[0] is the header record's id, used for the log and the response.
        var ids = await ErpImportedRecordGraphWriter.Write(db, tx, Actor.Company, graph, timeout, ct, false);
        // Only automatic numbering advances the series counter; a manual number leaves the
        // template untouched.
        if (snapshot.Number == null)
        {
            await ErpLegacyNumbering.Consume(db, tx, state.Template!, timeout, ct);
        }
        var header = graph.Records[0].Values;
        // The nonce appended after " · " is the text the replay query matches.
        await ErpBusinessLog.Write(db, tx, timeout, Actor.Company, Actor.UserId, Actor.LoginName, 3, 0, ids[0], "VisionPlus aktarımı", true, ct, false, null, ErpBusinessLog.Document(d.Date, plan.Number, header["Turu"], Convert.ToDecimal(header["GenelToplam"]), ErpBusinessLog.RecordName(customer.GetValueOrDefault("Kodu"), customer.GetValueOrDefault("Adi")), null, null, d.Description, "Tutar (TL)") + " · " + nonce, null, null);
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        // The returned ticket carries the document actually written and the final Version.
        return new { success = true, ticket = protector.Protect(System.Text.Json.JsonSerializer.Serialize(snapshot with { Document = d, State = plan.Version })), id = ids[0], number = plan.Number, message = d.Number + " · Aktarıldı.", warnings = plan.Warnings };
        // Stores a staged card in the outer transaction and returns a copy of its values with key
        // set to the new id.
        async Task<Dictionary<string, object>> Insert(string table, string key, Dictionary<string, object> values)
        {
            var id = await ErpImportedCardStore.Insert(db, tx, table, key, values, Actor.Company, Actor.UserId, Actor.UserName, timeout, ct);
            return new(values) { [key] = id };
        }
    }
    /// <summary>
    /// Loads and locks every header with the document's number: Belgeler for invoices,
    /// MalzemeFisleri otherwise. For each header it also loads the customer ledger rows (invoices
    /// only) and the detail rows. Any referenced branch, salesperson, customer, warehouse or
    /// material the actor cannot see throws access denied, so a duplicate is reported only when all
    /// related records are visible.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> Existing(Application.VisionPlusDocument d, Microsoft.Data.SqlClient.SqlTransaction tx, CancellationToken ct)
    {
        bool invoice = d.Mode == 0;
        var table = invoice ? "Belgeler" : "MalzemeFisleri";
        var key = invoice ? "BelgeId" : "Id";
        var rows = await Rows($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeNo=@no ORDER BY [{key}]", tx, ct, ("@company", Actor.Company), ("@no", d.Number));
        var result = new List<Dictionary<string, object>>();
        foreach (var header in rows)
        {
            Demand(header); result.Add(header);
            // The branch must also belong to the header's own customer; a branch of another
            // customer counts as denied.
            if (I(header, "CariSubeId") > 0) { var branch = await Find("CariSube", "CariSubeId", "CariSubeId", I(header, "CariSubeId"), tx, ct) ?? throw new ErpAccessDeniedException(); if (I(branch, "CariId") != I(header, "CariId")) throw new ErpAccessDeniedException(); }
            if (I(header, "PlasiyerId") > 0 && await Find("Plasiyer", "PlasiyerId", "PlasiyerId", I(header, "PlasiyerId"), tx, ct) == null) throw new ErpAccessDeniedException();
            // Ledger rows are matched by module 3 and the header's BelgeId.
            if (invoice) foreach (var ledger in await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=3 AND HareketBelgeId=@id ORDER BY ID", tx, ct, ("@id", I(header, key))))
                {
                    Demand(ledger);
                    if (I(ledger, "CariId") > 0 && await Find("Cariler", "CariId", "CariId", I(ledger, "CariId"), tx, ct) == null) throw new ErpAccessDeniedException();
                    result.Add(ledger);
                }
            if (I(header, "CariId") > 0 && await Find("Cariler", "CariId", "CariId", I(header, "CariId"), tx, ct) == null) throw new ErpAccessDeniedException();
            if (I(header, "AmbarId") > 0 && await Find("MalzemeAmbarlari", "ID", "ID", I(header, "AmbarId"), tx, ct) == null) throw new ErpAccessDeniedException();
            // Invoice details are limited to Turu 1 through 9; other details are matched by
            // IrsaliyeId.
            foreach (var ledger in await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE " + (invoice ? "BelgeId=@id AND Turu IN(1,2,3,4,5,6,7,8,9)" : "IrsaliyeId=@id") + " ORDER BY ID", tx, ct, ("@id", I(header, key))))
            {
                Demand(ledger);
                if (I(ledger, "MalzemeId") > 0 && await Find("Malzemeler", "MalzemeId", "MalzemeId", I(ledger, "MalzemeId"), tx, ct) == null) throw new ErpAccessDeniedException();
                result.Add(ledger);
            }
        }
        return result;
    }
    /// <summary>
    /// manual is the user's number, or null for automatic numbering. Rule failures become messages
    /// and skip the remaining steps, leaving graph null; access denials and unexpected exceptions
    /// propagate. Existing runs outside the try, so all its exceptions propagate.
    /// </summary>
    private async Task<VisionPlusPlan> Plan(Application.VisionPlusDocument d, VisionPlusOptions options, string? manual, Microsoft.Data.SqlClient.SqlTransaction tx, CancellationToken ct)
    {
        // Warnings start from those the document already carries.
        var errors = new List<string>(); var warnings = new List<string>(d.Warnings ?? Array.Empty<string>());
        Dictionary<string, object>? listedCustomer = null, customer = null, branch = null, sales = null, warehouse = null, payment = null, template = null, newCustomer = null;
        var materials = new Dictionary<string, Dictionary<string, object>>();
        var newMaterials = new Dictionary<string, Dictionary<string, object>>();
        var existing = await Existing(d, tx, ct);
        var number = manual ?? "";
        Application.ImportedRecordGraph? graph = null;
        try
        {
            // Only modes 0, 1 and 2 pass. Years before 1753 are below the SQL Server datetime
            // range, which is why the same limit is applied to the due date.
            if (d.Mode is < 0 or > 2) throw new ArgumentException("VisionPlus türü geçersiz.");
            if (d.Error != "") throw new Application.CardRuleException(d.Error, 409);
            if (d.Date.Year < 1753) throw new ArgumentException("Belge tarihi ERP aralığı dışında.");
            if (d.Lines.Length > 99999) throw new ArgumentException("Belge kalem sınırı aşıldı.");
            // The listed customer is looked up by ListedCustomerCode, falling back to
            // CustomerCode. The customer posted to is that same row unless the listed code
            // differs.
            listedCustomer = await Find("Cariler", "CariId", "Kodu", d.ListedCustomerCode ?? d.CustomerCode, tx, ct);
            customer = d.ListedCustomerCode == null || d.ListedCustomerCode == d.CustomerCode ? listedCustomer : await Find("Cariler", "CariId", "Kodu", d.CustomerCode, tx, ct);
            // When no customer has the code, a branch with that code is tried and its parent
            // customer used; a parent the actor cannot see denies access.
            if (customer == null)
            {
                branch = await Find("CariSube", "CariSubeId", "Kodu", d.CustomerCode, tx, ct);
                if (branch != null)
                {
                    customer = await Find("Cariler", "CariId", "CariId", I(branch, "CariId"), tx, ct) ?? throw new ErpAccessDeniedException();
                }
            }
            sales = await Find("Plasiyer", "PlasiyerId", "Kodu", d.Salesperson, tx, ct);
            if (sales == null) warnings.Add("Satış Tems(Plasiyer) bulunamadı; kaynak gibi 0 kullanılır.");
            // A missing customer is staged as a new card only if the options allow it; Demand with
            // customer set rejects a new card of a hidden type.
            if (customer == null)
            {
                if (!options.CreateCustomers) throw new Application.CardRuleException("Cari bulunamadı: " + d.CustomerCode, 409);
                newCustomer = Application.VisionPlusCardRules.Customer(d, I(sales!, "PlasiyerId"), Actor.Company);
                Demand(newCustomer, true);
            }
            // CariId 1 stands for the unsaved customer so series selection and the graph have a
            // positive id.
            var customerValue = new Dictionary<string, object>(customer ?? newCustomer!) { ["CariId"] = customer == null ? 1 : I(customer, "CariId") };
            var masters = await Rows("SELECT * FROM dbo.MalzemeAmbarlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID", tx, ct, ("@company", Actor.Company));
            // Picks the first row by ID with a null AmbarKodu, else the first with RehberSira 1,
            // else the first row. No warehouse at all is accepted only for a document without
            // lines.
            var def = masters.FirstOrDefault(r => r.GetValueOrDefault("AmbarKodu") == null) ?? masters.FirstOrDefault(r => I(r, "RehberSira") == 1) ?? masters.FirstOrDefault();
            warehouse = def;
            if (warehouse == null && d.Lines.Length != 0) throw new Application.CardRuleException("Şirketin ambar tanımı bulunamadı. Kaynak ID1 başka şirkete ait olabileceği için kullanılamaz.", 409);
            if (warehouse != null) Demand(warehouse);
            // Disposed at the end of the try; it tracks materials staged in this plan so a later
            // code can be matched to a card already staged.
            await using var candidates = new SqlProjectedCardSet(db, tx, timeout, Actor.Company);
            await candidates.Initialize(ct);
            var resolved = new List<Application.VisionPlusResolvedLine>();
            foreach (var l in d.Lines)
            {
                // Lookups are cached per code, misses included as null, so a code repeated on many
                // lines is queried once.
                if (!materials.TryGetValue(l.Code, out var material))
                {
                    material = await Find("Malzemeler", "MalzemeId", "Kodu", l.Code, tx, ct);
                    materials[l.Code] = material!;
                }
                if (material == null)
                {
                    if (!options.CreateMaterials) throw new Application.CardRuleException("Malzeme bulunamadı: " + l.Code, 409);
                    if (!newMaterials.TryGetValue(l.Code, out material))
                    {
                        var projected = await candidates.Find("Malzemeler", "Kodu=@code", ct, ("@code", l.Code));
                        // A match with a non-empty second item reuses the material already staged
                        // under that key, so one dictionary may appear under two codes.
                        if (projected.HasValue && projected.Value.Item2 != "") material = newMaterials[projected.Value.Item2];
                        else
                        {
                            // A new card is built, scope-checked and validated against the
                            // Malzemeler schema before it is registered for later matches.
                            material = Application.VisionPlusCardRules.Material(l, Actor.Company);
                            Demand(material);
                            SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, tx, "Malzemeler", timeout, ct), material);
                            await candidates.Register("Malzemeler", l.Code, 0, material, ct);
                        }
                        newMaterials[l.Code] = material;
                    }
                }
                // An unsaved material gets placeholder MalzemeId resolved.Count + 1, e.g. 1 on the
                // first line and 3 on the third, so unit resolution sees a positive id.
                var line = new Dictionary<string, object>(material) { ["MalzemeId"] = I(material, "MalzemeId") > 0 ? I(material, "MalzemeId") : resolved.Count + 1 };
                var unit = Application.InvoiceUnits.Resolve(line, new Application.InvoiceLineInput(0, I(line, "MalzemeId"), l.Unit ?? "", l.Quantity, l.Price, l.Vat, [l.Discount1, l.Discount2, 0m, 0m, 0m, 0m], "", 0, string.IsNullOrWhiteSpace(l.Unit) ? 1 : l.Factor));
                resolved.Add(new Application.VisionPlusResolvedLine(l, line, unit));
            }
            // An empty document still proceeds; the warning is added unless one about empty lines
            // is already there.
            if (d.Lines.Length == 0 && !warnings.Any(w => w.Contains("boş kalem"))) warnings.Add("Kaynak davranışı: bu belge boş kalemle kaydedilecek.");
            // Due date is the document date plus Payment parsed as days in the current culture:
            // "30" gives 30 days later, and non-numeric text raises FormatException, caught below.
            // For invoices, a default payment row replaces this with its Gun days and later sets
            // OdemeGun.
            var due = d.Date.AddDays(Convert.ToInt32(d.Payment, System.Globalization.CultureInfo.CurrentCulture));
            if (d.Mode == 0) { payment = await ErpSimpleSalesInvoiceWriter.DefaultPayment(db, tx, Actor.Company, timeout, ct); if (payment != null) due = d.Date.AddDays(Convert.ToInt32(payment["Gun"])); }
            if (due.Year < 1753) throw new ArgumentException("Belge vadesi ERP aralığı dışında.");
            // Automatic numbering reads the series template chosen from mode, customer and company
            // and takes its next number without consuming it. A manual number must be unused among
            // the company's documents of the same table and Turu.
            if (manual == null)
            {
                var series = Application.VisionPlusFinancialRules.Series(d.Mode, customerValue, company);
                template = await ErpLegacyNumbering.Read(db, tx, Actor, series.SeriesNumber, series.SeriesCounter, timeout, ct);
                number = ErpLegacyNumbering.Next(template);
                if (number == "") warnings.Add("Kaynak numara yardımcısı boş numara üretti; elle numara verebilirsiniz.");
            }
            else
            {
                var table = d.Mode == 0 ? "Belgeler" : "MalzemeFisleri";
                var exists = await Rows("SELECT TOP(1) 1 found FROM dbo.[" + table + "] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Turu=@type", tx, ct, ("@company", Actor.Company), ("@no", manual), ("@type", d.Mode == 0 ? 8 : d.Mode == 1 ? 18 : 16));
                if (exists.Count > 0) throw new Application.CardRuleException("Aynı numaralı ERP belgesi zaten var.", 409);
            }
            if (number.Length > 50) throw new ArgumentException("Kayıt numarası en fazla 50 karakter olabilir.");
            graph = Application.VisionPlusFinancialRules.Build(d, number, due, customerValue, I(branch!, "CariSubeId"), I(sales!, "PlasiyerId"), warehouse ?? new(), company, [.. resolved], RecordActor);
            if (payment != null && d.Mode == 0) graph.Records[0].Values["OdemeGun"] = payment["Gun"];
            // Reference fields are set to 1 for validation because the referenced ids exist only
            // after writing.
            foreach (var record in graph.Records)
            {
                var values = new Dictionary<string, object>(record.Values);
                foreach (var r in record.References) values[r.Field] = 1;
                SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, tx, record.Table, timeout, ct), values, true);
            }
        }
        catch (ErpAccessDeniedException) { throw; }
        catch (Application.CardRuleException ex) { errors.Add(ex.Message); }
        catch (ArgumentException ex) { errors.Add(ex.Message); }
        catch (FormatException) { errors.Add("Ödeme vadesi gün olarak çözümlenemedi."); }
        catch (ArithmeticException) { errors.Add("VisionPlus mali hesabı ERP aralığını aşıyor."); }
        // On error, number is still returned: the manual value, the generated one, or "" if
        // numbering was not reached.
        return new(new(listedCustomer, customer, branch, sales, warehouse, payment, template, materials, existing), newCustomer, newMaterials, graph, number, errors.ToArray(), warnings.ToArray());
    }
}
