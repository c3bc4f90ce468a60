/*
 * Imports Elektra rows as sales invoices or orders in two passes, each in one serializable
 * transaction. A preview pass (execute false) builds a plan, seals a ticket holding scope, input
 * hash, plan hash, clock and nonce, then rolls back. An execute pass unseals that ticket, rebuilds
 * the plan with the same clock and must reach the same plan hash before writing. Plan resolves the
 * material and warehouse cards, matches each row to a customer, groups rows and checks date locks
 * per group. Run then creates missing customers if asked, writes each clean group and logs a
 * completion entry whose token lets a repeated execute return early without writing twice.
 */
using Microsoft.AspNetCore.DataProtection;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// One instance serves one import context, and every query runs on _db inside the transaction Run
/// opens, so the connection must already be open when Run is called.
/// </summary>
sealed class ElektraImportStore
{
    private readonly Microsoft.Data.SqlClient.SqlConnection _db;
    private readonly IntegrationImportContext _context;
    private readonly int _timeout;
    /// <summary>
    /// Seals the preview ticket into the Version string and unseals it on execute, so both passes
    /// need a protector with the same purpose.
    /// </summary>
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector _protector;

    public ElektraImportStore(
        Microsoft.Data.SqlClient.SqlConnection db,
        IntegrationImportContext context,
        int timeout,
        Microsoft.AspNetCore.DataProtection.IDataProtector protector)
        => (_db, _context, _timeout, _protector) = (db, context, timeout, protector);

    /// <summary>
    /// Built from user id, company id and company plus a fixed suffix. Validate checks the caller's
    /// value and execute also checks the ticket's value, so a user or company switch between
    /// preview and execute ends in a 409.
    /// </summary>
    internal string Scope => $"{_context.UserId}:{_context.CompanyId}:{_context.Company}:98-014-06";

    /// <summary>
    /// Input and plan hashes are compared across two separate requests, so equal inputs must always
    /// give equal strings here.
    /// </summary>
    private static string Hash(object? value) => AccountingVoucherStore.Version(value);
    private Task<List<Dictionary<string, object?>>> Read(Microsoft.Data.SqlClient.SqlTransaction? t, string sql,
        CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(_db, t, sql, _timeout, ct, args);
    /// <summary>
    /// A missing key or null value comes back as an empty string, which lets the display and log
    /// code concatenate fields without null checks.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object?> r, string field)
        => Convert.ToString(r.GetValueOrDefault(field)) ?? "";
    /// <summary>
    /// Throws instead of returning false, so one denied card aborts the whole preview or import;
    /// the customer flag is passed straight through to OrderImportService.Allowed.
    /// </summary>
    private void Allowed(Dictionary<string, object?> row, bool customer = false)
    {
        if (!OrderImportService.Allowed(row, _context.Access, customer)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Checks run in order: scope first, then rows, then options. Options is null-checked before
    /// Options.Mode is read, and Version is capped at 10,000 characters before it can reach
    /// Unprotect.
    /// </summary>
    private void Validate(ElektraImportCommand input)
    {
        if (input.Scope != Scope) throw new CardRuleException(
            "Şirket/kullanıcı değişti. Elektra formunu yeniden açın.", 409);
        ElektraImportRules.ValidateRows(input.Rows);
        if (input.Options is null || input.Version is null || input.Version.Length > 10_000)
            throw new ArgumentException("Elektra önizleme/options alanlarını kontrol edin.");
        if (input.Options.Mode is not ("invoice" or "order")) throw new ArgumentException("Elektra aktarım modu geçersiz.");
        // Invoice mode must use the session department, so a department change after the form was
        // opened is a 409 rather than a silent change.
        if (input.Options.Mode == "invoice" && input.Options.Department != _context.Department)
            throw new CardRuleException("Fatura kaydında kaynak yardımcı gibi oturum bölümü kullanılır. Bölüm değiştiyse formu yeniden açın.", 409);
        if (input.Options.WarehouseId <= 0 || input.Options.MaterialId <= 0 ||
            string.IsNullOrWhiteSpace(input.Options.Department))
            throw new ArgumentException("Şb / Bölüm, Ambar ve Hizmet Kartı seçin.");
        // Unrestricted access skips the department list; otherwise the chosen department must be
        // one the session may use.
        if (!_context.Access.Unrestricted && !_context.Access.Departments.Contains(input.Options.Department)) throw new ErpAccessDeniedException();
        if (input.Options.AccountCode is null || input.Options.ExtraTaxCode is null ||
            input.Options.AccountCode.Length > 100 || input.Options.ExtraTaxCode.Length > 100)
            throw new ArgumentException("Muhasebe/ek vergi kodunu kontrol edin.");
    }

    /// <summary>
    /// Matches on tax number, then code, then special code only when MatchSpecialCode is set. Ties
    /// go to the lowest CariId: for tax 123, a card with VergiNo=123 and id 9 beats a card with
    /// Kodu=123 and id 5. UPDLOCK,HOLDLOCK keep the looked-up range locked until commit, so the
    /// lookup and a later insert of the same customer stay consistent. Only the top match is
    /// access-checked, and a denial throws instead of trying the next card.
    /// </summary>
    private async Task<Dictionary<string, object?>?> Customer(ElektraRow r, ElektraImportOptions o,
        Microsoft.Data.SqlClient.SqlTransaction? t, CancellationToken ct)
    {
        var rows = await Read(t, """
            SELECT CariId,SirketKodu,BolumKodu,YetkiKodu,Turu,Kodu,Adi,Aktif,VergiNo,TckNo,Ozelkod1,Efatura,EfaturaSenaryo,EfaturaSenaryoText FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK)
            WHERE SirketKodu=@company AND Aktif=1 AND (VergiNo=@tax OR Kodu=@tax OR (@special=1 AND Ozelkod1=@tax))
            ORDER BY CASE WHEN VergiNo=@tax THEN 0 WHEN Kodu=@tax THEN 1 ELSE 2 END,CariId
            """, ct, ("@company", _context.Company), ("@tax", r.TaxNumber), ("@special", o.MatchSpecialCode));
        var match = rows.FirstOrDefault();
        if (match is not null) Allowed(match, true);
        return match;
    }

    /// <summary>
    /// The material must be active, of the same company, with Turu below 5 and a VAT rate. A
    /// missing card raises the same access error as a forbidden one.
    /// </summary>
    private async Task<ElektraImportPlan> Plan(ElektraImportCommand input, DateTime clock,
        Microsoft.Data.SqlClient.SqlTransaction t, CancellationToken ct)
    {
        var o = input.Options;
        var cards = await Read(t,
            "SELECT MalzemeId,Kodu,Adi,SirketKodu,BolumKodu,YetkiKodu,Turu,Aktif,Brm1,Kdv FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id AND Aktif=1 AND Turu<5",
            ct, ("@company", _context.Company), ("@id", o.MaterialId));
        var material = cards.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        Allowed(material);
        if (material.GetValueOrDefault("Kdv") is null) throw new CardRuleException(
            "Seçili hizmet kartında KDV oranı tanımlı değil. Kaynak ERP de bu kartla faturayı kaydedemiyor; kartın oranını düzeltin.", 409);
        var warehouses = await Read(t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id",
            ct, ("@company", _context.Company), ("@id", o.WarehouseId));
        var warehouse = warehouses.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        Allowed(warehouse);

        var rows = new List<ElektraResolvedRow>();
        foreach (var row in input.Rows)
        {
            var customer = await Customer(row, o, t, ct);
            string customerError = "";
            ElektraInvoiceDate date;
            // Invoice dates come from the row and the clock, so execute must pass the preview
            // clock to get the same dates. An order-date error is kept on the row with a MinValue
            // placeholder instead of failing the whole request.
            if (o.Mode == "invoice")
            {
                date = ElektraImportRules.InvoiceDate(row, clock);
            }
            else try { date = new ElektraInvoiceDate(ElektraImportRules.OrderDate(row)); }
            catch (ArgumentException ex) { date = new(DateTime.MinValue); customerError = ex.Message; }
            rows.Add(new(row, customer, date, customerError));
        }
        // Throws if two input rows share the same Row number.
        var byId = rows.ToDictionary(r => r.Source.Row);
        var groups = new List<ElektraResolvedGroup>();
        // In invoice mode without customer creation, a group with no matched row reuses the
        // customer of the previous group. If group 1 matches C and group 2 matches nothing, group
        // 2 is billed to C. Order mode never carries a customer over.
        Dictionary<string, object?>? invoiceCarry = null;
        foreach (var sourceGroup in ElektraImportRules.Groups(input.Rows))
        {
            var current = sourceGroup.Select(r => byId[r.Row]).ToArray();
            var customer = o.Mode == "order" ? null : invoiceCarry;
            // When several rows in a group match, the last one wins.
            foreach (var row in current) if (row.Customer is not null) customer = row.Customer;
            // With customer creation, the group takes the last row's match, which may be null, and
            // the carry value is left unchanged; Run creates the customer later.
            if (o.CreateCustomers) customer = current[^1].Customer;
            else if (o.Mode == "invoice") invoiceCarry = customer;
            // The first row error becomes the error of the whole group.
            var error = current.FirstOrDefault(r => r.Error != "")?.Error ?? "";
            if (error == "" && o.Mode == "invoice" && !o.CreateCustomers && customer is null)
                error = "Cari bulunamadı. Eşlemeyi düzeltin veya Bulunmayan Carileri Aç seçin.";
            var locked = false;
            // Document type 5 is used for orders and 3 for invoices, checked against the last
            // row's date. A CardRuleException marks the group as locked, which skips it without
            // counting it as an error. An ArgumentException becomes the group's error.
            if (error == "") try { await ErpDocumentDateLock.Demand(_db, t, _context.Company,
                o.Mode == "order" ? 5 : 3, current[^1].Date!.Value,
                o.Mode == "order" ? "Sipariş" : "Fatura", _timeout, ct); }
                catch (CardRuleException) { locked = true; }
                catch (ArgumentException ex) { error = ex.Message; }
            groups.Add(new(current, customer, locked, error));
        }
        // The default payment is read only when at least one invoice group can be written.
        Dictionary<string, object?>? payment = null;
        if (o.Mode == "invoice" && groups.Any(g => !g.Locked && g.Error == ""))
            payment = await ErpSimpleSalesInvoiceWriter.DefaultPayment(_db, t, _context.Company, _timeout, ct);
        // The stamp hashes context, options, rows, cards, groups and payment, so any change to
        // these data between preview and execute changes it.
        return new(rows.ToArray(), groups.ToArray(), material, warehouse, payment,
            Hash(new { _context, Options = input.Options, rows, material, warehouse, groups, payment }));
    }
    /// <summary>
    /// Bad protection, bad JSON and a null result all end in the same 409 asking the user to
    /// preview again.
    /// </summary>
    private ElektraImportTicket Ticket(string? version)
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<ElektraImportTicket>(_protector.Unprotect(version!))
            ?? throw new System.Text.Json.JsonException(); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or ArgumentException)
        { throw new CardRuleException("Elektra önizlemesi geçersiz. Yeniden önizleyin.", 409); }
    }
    /// <summary>
    /// With execute false this returns a preview and rolls back. With execute true it needs the
    /// preview's Version, and revalidate runs both before the writes and just before commit.
    /// </summary>
    internal async Task<object> Run(ElektraImportCommand input, Dictionary<string, object?> company,
        bool execute, CancellationToken ct, Func<CancellationToken, Task> revalidate)
    {
        Validate(input);
        var expected = execute ? Ticket(input.Version) : null;
        // Execute reuses the preview clock so date resolution, and with it the plan hash, gives
        // the same result.
        var clock = expected?.Clock ?? OrderImportService.Now;
        var source = Hash(new { input.Options, input.Rows });
        // Execute needs explicit confirmation, the same scope, identical options and rows, and a
        // ticket younger than its 15-minute expiry.
        if (execute && (!input.Confirmed || expected!.Scope != Scope ||
            expected.Input != source || expected.Expires < DateTime.UtcNow))
            throw new CardRuleException("Elektra önizlemesinin kapsamı veya girdileri değişti.", 409);
        var tx = await _db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (Microsoft.Data.SqlClient.SqlTransaction)tx;
        try
        {
            // Preview creates a fresh nonce, and the ticket stores it without the 8-character
            // "Elektra:" prefix (token[8..]), so execute rebuilds the same token.
            var token = "Elektra:" + (expected?.Nonce ?? Guid.NewGuid().ToString("N"));
            if (execute)
            {
                // Takes a transaction-owned exclusive lock on company plus token for up to 15 s. A
                // second execute of the same ticket waits here and then finds the completion log
                // entry.
                using var appLock = new Microsoft.Data.SqlClient.SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;IF @r<0 THROW 51000,'Elektra busy',1;", _db, t) { CommandTimeout = _timeout };
                appLock.Parameters.AddWithValue("@key", _context.Company + ":" + token);
                await appLock.ExecuteNonQueryAsync(ct);
                var previous = await Read(t, "SELECT TOP(1) Details FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND Header=N'Web App · Elektra aktarım tamamlandı' AND CHARINDEX(@token,Details)>0",
                    ct, ("@company", _context.Company), ("@user", _context.UserId), ("@token", token));
                if (previous.SingleOrDefault() is { } old)
                {
                    // Reads the counts written by the log call near the end, for example
                    // "R=4;E=1;L=0" gives one failed group. If the text does not parse, the count
                    // is 0.
                    var match = System.Text.RegularExpressions.Regex.Match(S(old, "Details"), "R=(\\d+);E=(\\d+);L=(\\d+)");
                    var failed = match.Success ? int.Parse(match.Groups[2].Value) : 0;
                    await tx.RollbackAsync(ct);
                    return new { AlreadyProcessed = true, Errors = failed,
                        Diagnostics = failed > 0 ? new[] { "Önceki aktarımda hatalı gruplar kaydedilmedi; onları filtreleyip yeniden önizleyin." } : Array.Empty<string>(),
                        Message = "Bu Elektra aktarımı daha önce tamamlandı; tekrar belge oluşturulmadı." };
                }
            }
            var plan = await Plan(input, clock, t, ct);
            // The company dictionary is hashed too, so changed company settings also force a new
            // preview.
            var planHash = Hash(new { plan.Stamp, company });
            var vat = Convert.ToDecimal(plan.Material["Kdv"]);
            var groups = plan.Groups;
            var locked = groups.Count(g => g.Locked);
            // Each error is labelled with the last row's document number, or "Numarasız" when the
            // number is empty.
            var errors = groups.Where(g => g.Error != "")
                .Select(g => (g.Rows[^1].Source.Number == "" ? "Numarasız" : g.Rows[^1].Source.Number) + ": " + g.Error).ToArray();
            var kind = input.Options.Mode == "order" ? "sipariş" : "fatura";
            if (!execute)
            {
                var version = _protector.Protect(System.Text.Json.JsonSerializer.Serialize(new ElektraImportTicket(Scope, source, planHash, clock, token[8..], DateTime.UtcNow.AddMinutes(15))));
                // Maps every row to its group so each preview row can show its group's status, due
                // date and customer.
                var groupByRow = groups.SelectMany(g => g.Rows.Select(r => new { g, r })).ToDictionary(x => x.r.Source.Row, x => x.g);
                await tx.RollbackAsync(ct);
                return new
                {
                    version, scope = Scope,
                    arounds = groups.Select(g => new { number = g.Rows[^1].Source.Number, rows = g.Rows.Length, locked = g.Locked, error = g.Error }),
                    taskOnly = plan.Rows.Where(r => r.Date.SourceFallback).Select(r => r.Source.Row),
                    rows = plan.Rows.Select(r => new
                    {
                        source = r.Source.Row,
                        date = r.Error == "" ? r.Date.Value : (DateTime?)null,
                        due = groupByRow[r.Source.Row].Error == "" ? input.Options.Mode == "invoice" ? ErpSimpleSalesInvoiceWriter.Due(groupByRow[r.Source.Row].Rows[^1].Date!.Value, groupByRow[r.Source.Row].Rows[^1].Date!.Value, plan.Payment!) : groupByRow[r.Source.Row].Rows[^1].Date!.Value : (DateTime?)null,
                        amounts = input.Options.Mode == "order" ? ElektraImportRules.OrderAmounts(r.Source, vat) : ErpSimpleInvoiceRules.Amounts(ElektraImportRules.InvoiceLine(r.Source, S(plan.Material,"Brm1"), vat, input.Options.ExtraTax, input.Options.ExtraTaxCode)),
                        status = groupByRow[r.Source.Row].Error != "" ? groupByRow[r.Source.Row].Error : groupByRow[r.Source.Row].Locked ? "Kilitli belge" : r.Customer is not null ? "Eşleşti" : input.Options.CreateCustomers ? "Cari açılacak" : "Eşleşme yok; grup carisi kullanılır",
                        customer = groupByRow[r.Source.Row].Customer is null ? input.Options.CreateCustomers ? "Yeni cari" : "Carisiz sipariş" : S(groupByRow[r.Source.Row].Customer!, "Kodu") + " · " + S(groupByRow[r.Source.Row].Customer!, "Adi")
                    }).ToArray(),
                    message = $"{groups.Length} {kind}, {input.Rows.Length} satır önizlendi; {locked} kilitli, {errors.Length} hatalı belge aktarılmayacak."
                };
            }
            // A changed plan means cards, locks or payment settings moved since preview, so
            // nothing is written.
            if (planHash != expected!.Plan)
            {
                throw new CardRuleException("Elektra ERP kartları veya mali ayarlar değişti. Yeniden önizleyin.", 409);
            }
            // This fails only when there is at least one error and no group is writable. If every
            // group is locked and none has an error, the import goes on and only the log entry is
            // written. At most ten messages are joined.
            if (errors.Length > 0 && groups.All(g => g.Locked || g.Error != ""))
                throw new CardRuleException(string.Join(" · ", errors.Take(10)), 409);
            await revalidate!(ct);
            var receipts = new List<object>();
            foreach (var group in groups)
            {
                if (group.Locked || group.Error != "") continue;
                var customer = group.Customer;
                // Each row is looked up again, and any row with no match gets a new card. After
                // the loop the group uses the last row's customer.
                if (input.Options.CreateCustomers) foreach (var row in group.Rows) {
                    var r = row.Source; customer = await Customer(r, input.Options, t, ct);
                    if (customer is null) {
                        // The new card uses the tax number as code, tax number and special code,
                        // so the lookup in Customer finds it right after the insert.
                        var card = new Dictionary<string, object?> { ["SirketKodu"] = _context.Company,
                            ["Turu"] = 0, ["Kodu"] = r.TaxNumber, ["Adi"] = r.Customer, ["Ilgili"] = input.Options.Mode == "order" ? "Elektra Aktarım Siparişten Oto Eklenen" : "Elektra Aktarım Oto Eklenen",
                            ["Aktif"] = true, ["VergiNo"] = r.TaxNumber, ["VergiDaire"] = r.TaxOffice, ["Adres"] = r.Address,
                            ["Efatura"] = false, ["DevirId"] = (short)0, ["KonumLatitude"] = 0m, ["KonumLongitude"] = 0m, ["Ozelkod1"] = r.TaxNumber, ["MuhasebeKodu"] = input.Options.AccountCode };
                        // These fields are set to empty strings rather than left out.
                        foreach (var field in "AltGrupKodu,CepTel,EfaturaGbEtiketi,EfaturaPkEtiketi,Email,Facebook,Fax,GrupKodu,Il,Ilce,IlceKodu,IlKodu,Latide,Longutude,Not1,Not2,Ozelkod2".Split(',')) card[field] = "";
                        Allowed(card, true); await ErpImportedCardStore.Insert(_db, t, "Cariler", "CariId", card,
                    _context.Company, _context.UserId, _context.LoginName, _timeout, ct);
                        customer = await Customer(r, input.Options, t, ct) ?? throw new CardRuleException("Oluşturulan Elektra carisi çözümlenemedi.", 409);
                    }
                }
                if (input.Options.Mode == "order") receipts.Add(await new ElektraOrderWriter(_db, _context, _timeout)
                    .Write(group, input.Options, customer!, plan.Material, plan.Warehouse, t, ct));
                else
                {
                    // Despite its name, first is the group's last row, whose number and date
                    // become the invoice number and both dates.
                    var first = group.Rows[^1]; var date = first.Date!.Value;
                    var lines = group.Rows.Select(r => new SimpleInvoiceResolvedLine(ElektraImportRules.InvoiceLine(r.Source, S(plan.Material, "Brm1"), vat, input.Options.ExtraTax, input.Options.ExtraTaxCode), plan.Material)).ToArray();
                    receipts.Add(await new ErpSimpleSalesInvoiceWriter(_db, new(_context.Company, _context.UserId, _context.LoginName, _context.UserName, Department: input.Options.Department), _timeout)
                        .Write(new(first.Source.Number, "", date, date, "", 1, 1, lines, "Elektra fatura aktarımı", 8, 0, 0, 0, false, 0, false, true),
                            customer!, plan.Warehouse, company, t, ct));
                }
            }
            // The details hold the token and the R/E/L counts that a repeated execute searches for
            // and parses.
            await ErpBusinessLog.Write(_db, t, _timeout, _context.Company, _context.UserId, _context.LoginName,
                input.Options.Mode == "order" ? 5 : 3, 0, 0, "Elektra aktarım tamamlandı", true, ct, false, null,
                token + $" · R={receipts.Count};E={errors.Length};L={locked}");
            await revalidate(ct);
            // Commit happens only after the second revalidate. An exception before this point
            // leaves the transaction uncommitted, and disposing it in finally rolls it back.
            await tx.CommitAsync(ct);
            return new
            {
                AlreadyProcessed = false, Receipts = receipts, Locked = locked, Errors = errors.Length, Diagnostics = errors,
                Message = $"{receipts.Count} {kind} aktarıldı; {locked} kilitli, {errors.Length} hatalı belge kaydedilmedi."
            };
        }
        finally { if (t != null) t.Dispose(); }
    }
}
