/*
 * Imports one KolayBi invoice into the ERP database in two rounds: a preview that plans and rolls
 * back, then a confirmed run that plans again and writes. Source hands out a protected,
 * time-limited ticket that holds the invoice and a stamp of the integration parameters. Run opens
 * that ticket, checks scope, expiry and parameters, and calls Plan inside a serializable
 * transaction. A preview signs the plan's stamp into a second ticket; execution requires that
 * ticket, rejects it if a fresh plan stamps differently, and then Write creates any missing cards
 * and the invoice.
 */
using System.Data;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
/// <summary>
/// Every lookup and insert runs on the shared connection and on the transaction that Run opens, so
/// one instance serves one import call; mobileSalesperson is the default salesperson put on new
/// customers.
/// </summary>
sealed class KolayBiImportStore(SqlConnection db, IntegrationImportContext context, int timeout, IDataProtector protector, int mobileSalesperson = 0)
{
    /// <summary>
    /// A missing key or a null value gives "", so lookups compare against empty text rather than
    /// failing.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object?> r, string field) => Convert.ToString(r.GetValueOrDefault(field)) ?? "";
    /// <summary>
    /// A missing or null field reads as 0; any other value goes through Convert.ToInt32 and throws
    /// if it cannot convert.
    /// </summary>
    private static int I(IReadOnlyDictionary<string, object?> r, string field) => r.GetValueOrDefault(field) is null ? 0 : Convert.ToInt32(r[field]);
    /// <summary>
    /// Stamps are only compared with each other, so two snapshots count as unchanged exactly when
    /// their stamps are equal.
    /// </summary>
    private static string Stamp(object? value) => AccountingVoucherStore.Version(value);
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(db, t, sql, timeout, ct, args);
    private void Allowed(Dictionary<string, object?> row, bool customer = false)
    {
        if (!OrderImportService.Allowed(row, context.Access, customer)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// The ticket expires 30 minutes after issue (UTC), and the "source" purpose keeps it from
    /// being opened as a plan ticket.
    /// </summary>
    internal string Source(KolayBiInvoice invoice, Dictionary<string, object?> parameters, bool createCustomers = false) => protector.CreateProtector("source").Protect(JsonSerializer.Serialize(new KolayBiSourceTicket(context.Scope, Stamp(parameters), invoice, DateTime.UtcNow.AddMinutes(30), createCustomers), Json));
    private T Ticket<T>(string value, string purpose)
    {
        // Inputs longer than 4,194,304 characters are rejected before any decryption is attempted.
        if (value is null || value.Length > 4_194_304) throw new ArgumentException("KolayBi önizlemesi geçersiz.");
        // A tampered or foreign ticket, or one protected for another purpose, fails Unprotect;
        // that failure and bad JSON both become a 409 telling the user to refresh.
        try { return JsonSerializer.Deserialize<T>(protector.CreateProtector(purpose).Unprotect(value), Json) ?? throw new JsonException(); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException) { throw new CardRuleException("KolayBi önizlemesi geçersiz. Listeyi yenileyin.", 409); }
    }
    internal async Task<KolayBiPlan> Plan(KolayBiInvoice f, Dictionary<string, object?> p, SqlTransaction t, CancellationToken ct, bool forImport = true, bool createCustomers = false)
    {
        // Users without unrestricted access must hold the current department, otherwise nothing is
        // planned.
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(context.Department)) throw new ErpAccessDeniedException();
        // UPDLOCK with HOLDLOCK keeps the key range locked until the transaction ends, so a
        // concurrent import cannot insert the same reference between this check and the write.
        var existingRows = await Rows(t, "SELECT BelgeId,SirketKodu,BolumKodu,YetkiKodu,No FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND BelgeNo=@reference ORDER BY BelgeId", ct, ("@company", context.Company), ("@reference", f.Reference), ("@type", f.ErpType));
        var existing = existingRows.FirstOrDefault(); if (existing is not null) Allowed(existing);
        // Only the first problem is kept, in this order: already imported, cancelled, empty date,
        // no lines. Later checks set error only while it is still "".
        var error = existing is not null ? "Zaten kayıtlı." : f.Cancelled ? "İptal veya reddedilmiş fatura aktarılmadı." : f.Date <= DateTime.MinValue ? "Fatura tarihi boş." : f.Lines.Length == 0 ? "Fatura kalemi yok. include_draft ile kalem gelmedi." : "";
        // A closed accounting period does not throw here; its message becomes the plan error, so
        // the preview can still show it.
        if (error == "") try { await ErpDocumentDateLock.Demand(db, t, context.Company, 3, f.Date, "Fatura", timeout, ct); } catch (Exception ex) when (ex is CardRuleException or ArgumentException) { error = ex.Message; }
        // The tax number may match the tax-number, national-ID or code column; with several
        // matches, the lowest CariId wins.
        var customer = f.TaxNumber == "" ? null : (await Rows(t, "SELECT CariId,SirketKodu,BolumKodu,YetkiKodu,Turu,Kodu,Adi,Efatura,EfaturaSenaryo,EfaturaSenaryoText,VergiNo,TckNo,PlasiyerId FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND (VergiNo=@tax OR TckNo=@tax OR Kodu=@tax) ORDER BY CariId", ct, ("@company", context.Company), ("@tax", f.TaxNumber))).FirstOrDefault();
        if (customer is not null) Allowed(customer, true); else if (error == "" && (!createCustomers || f.TaxNumber == "")) error = (createCustomers ? "Cari açılamadı. Vergi/TCKN boş. " : "Cari bulunamadı. Vergi/TCKN: " + f.TaxNumber + " ") + f.Customer;
        // Access is checked on the card that would be created, so a forbidden new customer fails
        // during planning rather than during the write.
        if (customer is null && error == "") Allowed(NewCustomer(f), true);
        var rows = await Rows(t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID", ct, ("@company", context.Company));
        // The warehouse chosen is the one whose code equals the DepoKodu parameter, then the one
        // with RehberSira 1, then the first by ID.
        var warehouse = rows.FirstOrDefault(r => S(r, "AmbarKodu") == S(p, "DepoKodu")) ?? rows.FirstOrDefault(r => I(r, "RehberSira") == 1) ?? rows.FirstOrDefault();
        if (warehouse is not null) Allowed(warehouse); else if (error == "") error = "Şirkette aktarılabilecek ambar bulunamadı.";
        int currency = 1; var code = f.Currency.Trim().ToUpperInvariant();
        // Empty, TRY, TL and TRL mean currency 1. An unknown code finds no row, reads as 0 and
        // falls back to 1.
        if (!(code is "" or "TRY" or "TL" or "TRL")) { var currencies = await Rows(t, "SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri WITH(HOLDLOCK) ORDER BY DovizTuru", ct); currency = I(currencies.FirstOrDefault(r => S(r, "MerkezBankasıKodu").Equals(code, StringComparison.OrdinalIgnoreCase)) ?? new(), "DovizTuru"); if (currency == 0) currency = 1; }
        // Example: currency 1 forces rate 1, and a foreign currency with Rate 0 also uses 1.
        decimal rate = currency == 1 ? 1 : f.Rate > 0 ? f.Rate : 1; var materials = new List<Dictionary<string, object?>?>();
        foreach (var line in f.Lines)
        {
            var material = line.Code == "" ? null : (await Rows(t, "SELECT MalzemeId,Kodu,Adi,SirketKodu,BolumKodu,YetkiKodu,Turu,Brm1 FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY MalzemeId", ct, ("@company", context.Company), ("@code", line.Code))).FirstOrDefault();
            // The error is set only when MalzemeAc is literally false or the code is empty;
            // otherwise a null entry means Write will create the material.
            if (material is not null) Allowed(material); else if (error == "" && (p.GetValueOrDefault("MalzemeAc") is false || line.Code == "")) error = "Malzeme bulunamadı: " + line.Code + " " + line.Name;
            // The materials list stays index-aligned with f.Lines, and Run and Write rely on that.
            materials.Add(material);
        }
        // The default payment is read only for a real, error-free plan, and it counts only toward
        // the stamp.
        var p1 = forImport && error == "" ? await ErpSimpleSalesInvoiceWriter.DefaultPayment(db, t, context.Company, timeout, ct) : null;
        // The stamp covers every row and decision above, so any change to locked data, parameters
        // or settings between preview and import yields a different stamp.
        return new KolayBiPlan(f, existing, customer, warehouse, materials.ToArray(), currency, rate, error, Stamp(new { Context = context, P = p, existing, customer, warehouse, materials, currency, rate, error, p1, createCustomers, salesperson = mobileSalesperson }));
    }
    internal async Task<object> Run(KolayBiImportCommand input, Dictionary<string, object?> parameters, Dictionary<string, object?> company, bool execute, CancellationToken ct, Func<CancellationToken, Task> revalidate)
    {
        var source = Ticket<KolayBiSourceTicket>(input.Source, "source");
        // The ticket must match the request's scope and the current scope, must not have expired,
        // and must have been issued for the same parameters.
        if (input.Scope != context.Scope || source.Scope != context.Scope || source.Expires < DateTime.UtcNow || source.Parameters != Stamp(parameters)) throw new CardRuleException("KolayBi listesi veya şirket tanımı değişti. Yeniden listeleyin.", 409);
        var tx = await db.BeginTransactionAsync(IsolationLevel.Serializable, ct); var t = (SqlTransaction)tx;
        try
        {
            // The stored parameter row is reread under lock, so edits made after listing are
            // caught even when the caller passes stale values.
            var current = (await Rows(t, "SELECT * FROM dbo.KolayBiEntegrasyonParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company", ct, ("@company", context.Company))).SingleOrDefault(); if (current is null || Stamp(current) != source.Parameters) throw new CardRuleException("KolayBi şirket tanımı değişti. Yeniden listeleyin.", 409);
            var plan = await Plan(source.Invoice, parameters, t, ct, createCustomers: source.CreateCustomers);
            if (!execute)
            {
                // The plan ticket binds the source ticket, the plan stamp and the company data,
                // and lives 15 minutes.
                var ticket = protector.CreateProtector("plan").Protect(JsonSerializer.Serialize(new KolayBiPlanTicket(Stamp(input.Source), Stamp(new { plan.Stamp, company }), context.Scope, DateTime.UtcNow.AddMinutes(15)), Json));
                var erpDue = plan.Error != "" ? plan.Invoice.Due : ErpSimpleSalesInvoiceWriter.Due(plan.Invoice.Date, plan.Invoice.Due, await ErpSimpleSalesInvoiceWriter.DefaultPayment(db, t, context.Company, timeout, ct));
                // The preview always rolls back. A quantity of 0 is shown as 1, and createAccount
                // marks lines whose material will be created.
                await t.RollbackAsync(ct); return new { ticket, plan.Error, existing = plan.Existing is not null, erpDue, lines = plan.Invoice.Lines.Select((l, i) => new { l.Code, l.Name, quantity = l.Quantity == 0 ? 1 : l.Quantity, unit = plan.Materials[i] is { } m ? S(m, "Brm1") : l.Unit, amounts = KolayBiRules.Amounts(l), createAccount = plan.Materials[i] is null }).ToArray() };
            }
            if (!input.Confirmed) throw new ArgumentException("KolayBi aktarımı için açık onay gerekir.");
            var proof = Ticket<KolayBiPlanTicket>(input.Version, "plan");
            if (proof.Scope != context.Scope || proof.Source != Stamp(input.Source) || proof.Expires < DateTime.UtcNow) throw new CardRuleException("KolayBi önizlemesi geçersiz. Yeniden önizleyin.", 409);
            // Repeating an import that already succeeded returns the stored document id instead of
            // an error; this is checked before the stamp comparison, because an existing document
            // always changes the stamp.
            if (plan.Existing is not null) { await t.RollbackAsync(ct); return new { id = I(plan.Existing, "BelgeId"), existing = true, message = "Zaten kayıtlı." }; }
            if (proof.Plan != Stamp(new { plan.Stamp, company })) throw new CardRuleException("KolayBi ERP eşlemeleri değişti. Yeniden önizleyin.", 409);
            if (plan.Error != "") throw new CardRuleException(plan.Error, 409);
            // revalidate runs before and after the write inside the transaction. If anything
            // throws, the transaction is disposed without commit, so it rolls back.
            await revalidate(ct); var result = await Write(plan, company, t, ct); await revalidate(ct); await t.CommitAsync(ct); return result;
        }
        finally { t.Dispose(); }
    }
    private Dictionary<string, object?> NewCustomer(KolayBiInvoice f)
    {
        var name = string.IsNullOrWhiteSpace(f.Customer) ? f.TaxNumber : f.Customer.Trim();
        // An 11-character tax number is treated as a person. Example: name "X Y Z" splits at the
        // last space into first name "X Y" and surname "Z"; a name without spaces becomes the
        // first name alone.
        var individual = f.TaxNumber.Length == 11; var cut = name.LastIndexOf(' ');
        // The tax office is copied only for purchase invoices.
        return new() { ["SirketKodu"]=context.Company, ["Kodu"]=f.TaxNumber, ["Adi"]=name, ["Aktif"]=true, ["Turu"]=0, ["Ulke"]="TR", ["Ozelkod1"]="KolayBi Aktarım", ["PlasiyerId"]=mobileSalesperson > 0 ? mobileSalesperson : 0, ["SirketTuru"]=individual ? 0 : 1, [individual ? "TckNo" : "VergiNo"]=f.TaxNumber, ["SahisAdi"]=individual && cut > 0 ? name[..cut] : individual ? name : "", ["SahisSoyadi"]=individual && cut > 0 ? name[(cut+1)..] : "", ["VergiDaire"]=f.Purchase ? f.TaxOffice : "" };
    }
    private async Task<object> Write(KolayBiPlan plan, Dictionary<string, object?> company, SqlTransaction t, CancellationToken ct)
    {
        var f = plan.Invoice; var customer = plan.Customer ?? NewCustomer(f);
        // Cards built by NewCustomer get their new CariId from the insert, and the salesperson
        // lookup below uses it.
        if (plan.Customer is null) { Allowed(customer, true); customer["CariId"] = await ErpImportedCardStore.Insert(db, t, "Cariler", "CariId", customer, context.Company, context.UserId, context.LoginName, timeout, ct); }
        var salesperson = I(customer, "PlasiyerId");
        // Without a salesperson on the card, the first authorized salesperson of this company by
        // row Id is used.
        if (salesperson <= 0) foreach (var r in await Rows(t, "SELECT a.PlasiyerId FROM dbo.CariPlasiyerYetkisi a WITH(HOLDLOCK) JOIN dbo.Plasiyer p WITH(HOLDLOCK) ON p.PlasiyerId=a.PlasiyerId AND p.SirketKodu=@company WHERE a.CariId=@customer AND a.PlasiyerId>0 ORDER BY a.Id", ct, ("@company", context.Company), ("@customer", I(customer, "CariId")))) { salesperson = I(r, "PlasiyerId"); break; }
        // A salesperson outside the company, or one the user may not access, stops the import.
        if (salesperson > 0) { var row = (await Rows(t, "SELECT * FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE PlasiyerId=@person AND SirketKodu=@company", ct, ("@person", salesperson), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException(); Allowed(row); }
        var created = new Dictionary<string, Dictionary<string, object?>>(); var lines = new List<SimpleInvoiceResolvedLine>();
        for (var i = 0; i < f.Lines.Length; i++)
        {
            var l = f.Lines[i]; var material = plan.Materials[i];
            // Lines that share a missing code reuse the card created for the first of them, so
            // each code is inserted once per import.
            if (material is null && !created.TryGetValue(l.Code, out material))
            {
                material = new() { ["Kodu"]=l.Code, ["Adi"]=l.Name == "" ? l.Code : l.Name, ["SirketKodu"]=context.Company, ["Turu"]=0, ["Aktif"]=true, ["Kdv"]=l.Vat, ["AlisKdv"]=l.Vat, ["Brm1"]=l.Unit, ["Brm2"]="", ["AltKategorikodu"]="", ["Ozelkod1"]="KolayBi Aktarım" };
                // Units 1 to 3 get zero gross weight, net weight and volume, and units 2 and 3 get
                // a multiplier of 1.
                for (var n = 1; n <= 3; n++) { foreach (var f2 in new[] { "BrutKg", "NetKg", "Hacim" }) material["Brm" + n + f2] = 0m; if (n > 1) material["Brm" + n + "Carpan"] = 1m; }
                Allowed(material); material["MalzemeId"] = await ErpImportedCardStore.Insert(db, t, "Malzemeler", "MalzemeId", material, context.Company, context.UserId, context.LoginName, timeout, ct); created.Add(l.Code, material);
            }
            // The line's unit is replaced by the material's first unit, so even existing materials
            // override KolayBi's unit.
            lines.Add(new(KolayBiRules.Line(l) with { Unit=S(material, "Brm1") }, material, null));
        }
        var writer = new ErpSimpleSalesInvoiceWriter(db, new SimpleInvoiceWriteContext(context.Company, context.UserId, context.LoginName, context.UserName, context.Department), timeout);
        // An empty description becomes "KolayBi " followed by the reference.
        return await writer.Write(new SimpleInvoiceDocument(f.Number, f.Reference, f.Date, f.Due, f.Description == "" ? "KolayBi " + f.Reference : f.Description, plan.Currency, plan.Rate, lines.ToArray(), "KolayBi fatura aktarımı", f.ErpType, 0, salesperson, 0, false, 0, false), customer, plan.Warehouse, company, t, ct);
    }
    /// <summary>
    /// Web defaults are used both to write and to read the tickets, so names match in both
    /// directions.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
