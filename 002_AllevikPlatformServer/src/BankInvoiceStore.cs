/*
 * Reads, writes and deletes a bank service invoice as one graph of voucher, invoice, lines and a
 * single movement, with every query filtered by the context's company. Save and Delete each open
 * their own serializable transaction. CreateInTransaction, GuardLinked and CancelLinked work
 * inside a loan payment's transaction and leave the commit to the caller. Before rewriting, a
 * write checks the caller's scope and the version CashCardStore.Version gave the opened graph,
 * against the graph reloaded under UPDLOCK,HOLDLOCK. Graph is keyed by voucher id, so Open, Save,
 * DeletePreview and Delete receive the voucher's id.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>A linked invoice as a guard found it, with its lines, inside the caller's transaction.</summary>
internal sealed record BankLinkedInvoice(Dictionary<string, object?> Invoice, List<Dictionary<string, object?>> Lines);

/// <summary>
/// Bank service invoices: the invoice (dbo.Belgeler, document type 4 for a service bought from
/// the bank, 9 for one sold to it) with its service lines (dbo.BelgeDetaylari), posted on the bank
/// account by a bank voucher of type 54 or 59 (FaturaModulu) with one movement. The invoice keeps
/// its voucher in BankaFisId and the movement points back with BelgeId. verifySource runs before
/// a write.
/// </summary>
internal sealed class BankInvoiceStore(SqlConnection connection, BankVoucherContext context, BankInvoicePolicy policy, int timeout, Action verifySource)
{
    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string, object?)[] values)
        => SqlRowReader.Read(connection, tx, sql, timeout, ct, values.Prepend(("@company", context.Bank.Company)).ToArray());

    /// <summary>
    /// A missing or null value reads as 0, which the type and id checks then reject.
    /// </summary>
    static int I(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);

    /// <summary>Id 0 opens an empty invoice of the type; inspect only looks.</summary>
    internal async Task<object> Open(int id, int type, CancellationToken ct, bool inspect = false)
    {
        // The returned document type is unused. The call only runs the type through
        // BankServiceInvoiceRules before anything is read.
        BankServiceInvoiceRules.DocumentType(type);
        // Write compares a new invoice against the version of an empty dictionary, so an unsaved
        // invoice must carry this version.
        if (id == 0) return new { id, type, context.Scope, version = CashCardStore.Version(new Dictionary<string, object?>()), policy, header = (object?)null, lines = Array.Empty<object>() };
        var graph = await Graph(null, id, ct);
        // Inspect clears add, update, delete and cancel, but keeps CostCenterRequired and
        // ChangeAccounted.
        return new { id, type, context.Scope, version = CashCardStore.Version(graph), policy = inspect ? policy with { Add = false, Update = false, Delete = false, Cancel = false } : policy,
            header = AccountingVoucherStore.Exact(graph.Invoice), lines = graph.Lines.Select(AccountingVoucherStore.Exact).ToList() };
    }

    /// <summary>
    /// Saves the invoice with its own voucher in one transaction; an edit replaces the lines and
    /// the movement. afterWrite runs inside the transaction before commit.
    /// </summary>
    internal async Task<BankInvoiceResult> Save(BankServiceInvoiceInput input, CancellationToken ct, Func<SqlTransaction, BankInvoiceResult, CancellationToken, Task>? afterWrite)
    {
        // Id 0 is a create and needs Add. Any other id is an edit and needs Update.
        if (input.Id == 0 ? !policy.Add : !policy.Update) throw new ErpAccessDeniedException();
        // Write, afterWrite and the commit share this transaction. Disposing it uncommitted after
        // an exception rolls everything back.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var result = await Write(input, tx, ct);
        if (afterWrite is not null) await afterWrite(tx, result, ct);
        await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>A new invoice inside the caller's transaction (loan fees, live rows); the caller commits.</summary>
    internal async Task<BankInvoiceResult> CreateInTransaction(BankServiceInvoiceInput input, SqlTransaction tx, CancellationToken ct)
    {
        if (input.Id != 0 || !policy.Add) throw new ErpAccessDeniedException();
        // Rows and Store run on this store's connection, so a transaction from another connection
        // cannot carry them.
        if (tx.Connection != connection) throw new InvalidOperationException("Fatura aynı transaction içinde yazılmalıdır.");
        return await Write(input, tx, ct);
    }

    async Task<BankInvoiceResult> Write(BankServiceInvoiceInput input, SqlTransaction tx, CancellationToken ct)
    {
        var documentType = BankServiceInvoiceRules.DocumentType(input.Type);
        var (net, vat, total) = BankServiceInvoiceRules.Calculate(input.Type, input.Lines);
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti; faturayı yeniden açın.", 409);
        // Hidden is nullable, so only an explicit true makes the invoice hidden and requires
        // CanHidden.
        if (!context.Department(input.DepartmentCode) || input.Hidden == true && !context.CanHidden) throw new ErpAccessDeniedException();
        // The year bounds keep the date inside the range of SQL Server datetime. A currency id of
        // 1 or less must use rate 1. The rate must be positive because totals are divided by it.
        if (input.Date.Year is < 1753 or > 9998 || input.CurrencyRate <= 0 || input.CurrencyId <= 1 && input.CurrencyRate != 1 || input.Description?.Length > 500) throw new ArgumentException("Fatura tarihi, kuru veya açıklaması geçersiz.");
        if (policy.CostCenterRequired && input.CostCenterId <= 0) throw new ArgumentException("Masraf merkezi seçilmelidir.");
        // verifySource runs after the input checks and before anything is read in the transaction.
        verifySource();
        // With a transaction, Graph locks the voucher, invoice and lines until commit, so the
        // version check and the rewrite see the same rows.
        var old = input.Id == 0 ? null : await Graph(tx, input.Id, ct);
        if (input.Version != CashCardStore.Version(old is null ? new Dictionary<string, object?>() : old)) throw new CardRuleException("Fatura değişti. Yeniden açın.", 409);
        if (old is not null && old.Invoice.GetValueOrDefault("Muhasebelesti") is true && !policy.ChangeAccounted) throw new CardRuleException("Muhasebeleşmiş fatura değiştirilemez.", 409);
        // An account of another company returns no row and is denied, as is one whose authority
        // code the user lacks. HOLDLOCK keeps the account row unchanged until commit.
        var account = (await Rows(tx, "SELECT ID,DovizTuru,YetkiKodu,BolumKodu FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", input.BankId))).SingleOrDefault();
        if (account is null || !context.Code(account["YetkiKodu"])) throw new ErpAccessDeniedException();
        // A lock row for code 3, 7 or -1 whose range covers the invoice date refuses the save.
        if ((await Rows(tx, "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(3,7,-1) AND Baslangic<=@date AND Bitis>=@date", ct, ("@date", input.Date))).Count > 0)
            throw new CardRuleException("İlgili tarih fatura veya banka modülü için kilitli.", 409);
        // Only a new invoice takes its number from Preview. An edit keeps the stored No.
        string number = input.Preview?.Trim() ?? "";
        if (old is null)
        {
            if (number.Length is 0 or > 50) throw new ArgumentException("Fatura numarası geçersiz.");
            // The numbering call runs inside the same transaction and before the duplicate check,
            // with department, 3 and the document type as its key.
            await ErpNumbering.Consume(connection, tx, new(context.Bank.Company, context.Bank.UserId, input.DepartmentCode, 3, documentType), input.NumberMode, input.NumberId, number, ct);
            // UPDLOCK,HOLDLOCK on this lookup holds the searched key range, so a concurrent save
            // of the same type and number waits instead of inserting a duplicate.
            if ((await Rows(tx, "SELECT BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no", ct, ("@type", documentType), ("@no", number))).Count > 0)
                throw new CardRuleException("Bu numarada kayıtlı fatura var.", 409);
        }
        else number = Convert.ToString(old.Invoice["No"]) ?? "";
        // Local server time, stamped as the insert time on a new invoice and as the edit time
        // otherwise.
        var now = DateTime.Now;
        var actor = context.Bank.UserName + " · Web App";
        // A bought service takes money out of the account (credit), a sold one brings it in.
        bool outgoing = input.Type == 54;
        // The voucher is written first because the invoice stores its id in BankaFisId. An edit
        // updates the stored voucher in place.
        var voucherId = await Store(tx, "BankaFisleri", "ID", old is null ? 0 : I(old.Invoice, "BankaFisId"), new()
        {
            ["SirketKodu"] = context.Bank.Company, ["BolumKodu"] = input.DepartmentCode, ["Turu"] = (short)input.Type, ["Tarih"] = input.Date, ["No"] = number, ["BelgeNo"] = input.Reference ?? "",
            ["Tutar"] = total, ["Aciklama"] = input.Description ?? "", ["GizliBelge"] = input.Hidden == true, ["FaturaModulu"] = true, ["Durumu"] = (short)0, ["PlasiyerId"] = input.SalespersonId
        }, ct);
        // An edit reuses the stored BelgeId. DovizGenelToplam rounds total divided by rate away
        // from zero, so 1200 at rate 32.5 gives 36.923… and is stored as 36.92.
        var invoiceId = await Store(tx, "Belgeler", "BelgeId", input.Id == 0 ? 0 : I(old!.Invoice, "BelgeId"), new()
        {
            ["SirketKodu"] = context.Bank.Company, ["BolumKodu"] = input.DepartmentCode, ["Turu"] = (short)documentType, ["Tarih"] = input.Date, ["No"] = number, ["BelgeNo"] = input.Reference ?? "", ["Durumu"] = (short)0,
            ["AmbarId"] = input.WarehouseId, ["BankaId"] = input.BankId, ["BankaFisId"] = voucherId, ["PlasiyerId"] = input.SalespersonId, ["ProjeId"] = input.ProjectId, ["MasrafMerkeziId"] = input.CostCenterId,
            ["DovizTuru"] = input.CurrencyId, ["DovizKuru"] = input.CurrencyRate, ["Net"] = net, ["Kdv"] = vat, ["GenelToplam"] = total, ["DovizGenelToplam"] = decimal.Round(total / input.CurrencyRate, 2, MidpointRounding.AwayFromZero),
            ["Aciklama"] = input.Description ?? "", ["GizliBelge"] = input.Hidden == true, [old is null ? "EklemeZamani" : "DuzeltmeZamani"] = now, [old is null ? "EkleyenKullaniciAdiSoyadi" : "DuzeltenKullaniciAdiSoyadi"] = actor
        }, ct);
        // The pair's lines and movements are deleted and written again, so an edit never mixes old
        // lines with new ones. For a new invoice both deletes match nothing.
        await Rows(tx, "DELETE dbo.BelgeDetaylari WHERE BelgeId=@id AND SirketKodu=@company;DELETE dbo.BankaHareketleri WHERE BankaFisId=@voucher AND SirketKodu=@company", ct, ("@id", invoiceId), ("@voucher", voucherId));
        foreach (var line in input.Lines)
        {
            // Math.Round with no mode rounds halves to even, so 0.125 becomes 0.12. An amount of
            // 100 at rate 20 gives VAT 20 and a GenelTutar of 120.
            decimal lineVat = Math.Round(line.Amount * line.VatRate / 100, 2);
            // Each service becomes one line of quantity 1 priced at its amount. GirisCikisKodu is
            // 1 for a bought service and -1 for a sold one.
            await Store(tx, "BelgeDetaylari", "ID", 0, new()
            {
                ["SirketKodu"] = context.Bank.Company, ["BelgeId"] = invoiceId, ["Turu"] = (short)documentType, ["Tarih"] = input.Date, ["No"] = number, ["MalzemeId"] = line.ServiceId, ["Miktar"] = 1m,
                ["Fiyat"] = line.Amount, ["Net"] = line.Amount, ["KdvOrani"] = line.VatRate, ["Kdv"] = lineVat, ["GenelTutar"] = line.Amount + lineVat, ["GirisCikisKodu"] = (short)(outgoing ? 1 : -1),
                ["AmbarId"] = input.WarehouseId, ["BolumKodu"] = input.DepartmentCode, ["GizliBelge"] = input.Hidden == true, ["Aciklama"] = line.Description ?? ""
            }, ct);
        }
        // The single movement carries the whole total, crediting the account for type 54 and
        // debiting it otherwise. DovizTutar is rounded the same way as DovizGenelToplam.
        var movementId = await Store(tx, "BankaHareketleri", "ID", 0, new()
        {
            ["SirketKodu"] = context.Bank.Company, ["BolumKodu"] = input.DepartmentCode, ["BankaFisId"] = voucherId, ["BankaId"] = input.BankId, ["Turu"] = (short)input.Type, ["Tarih"] = input.Date,
            ["Borc"] = outgoing ? 0m : total, ["Alacak"] = outgoing ? total : 0m, ["Tutar"] = total, ["DovizTuru"] = input.CurrencyId, ["DovizKuru"] = input.CurrencyRate,
            ["DovizTutar"] = decimal.Round(total / input.CurrencyRate, 2, MidpointRounding.AwayFromZero), ["BelgeId"] = invoiceId, ["HareketModul"] = (short)7, ["ProjeId"] = input.ProjectId,
            ["GizliBelge"] = input.Hidden == true, ["Aciklama"] = input.Description ?? ""
        }, ct);
        // The log entry goes under module 7, with the voucher type as the kind, the voucher id as
        // the record, and the number and total as details.
        await ErpBusinessLog.Write(connection, tx, timeout, context.Bank.Company, context.Bank.UserId, context.Bank.UserName, 7, input.Type, voucherId, "Banka hizmet faturası " + (old is null ? "eklendi" : "değiştirildi"), old is null, ct,
            details: ErpBusinessLog.Fields(("No", number), ("Tutar", total)));
        return new(voucherId, invoiceId, movementId, total);
    }

    /// <summary>The version and what a delete would remove.</summary>
    internal async Task<object> DeletePreview(int id, CancellationToken ct)
    {
        // Runs without a transaction, so nothing is locked; Delete checks the version again before
        // removing anything.
        var graph = await Graph(null, id, ct);
        return new { id, context.Scope, version = CashCardStore.Version(graph), header = AccountingVoucherStore.Exact(graph.Invoice), lines = graph.Lines.Count, canDelete = policy.Delete };
    }

    /// <summary>The invoice, its lines, its voucher and the voucher's movement go together; an accounted invoice needs the right to change accounted records.</summary>
    internal async Task Delete(BankVoucherCommand input, CancellationToken ct)
    {
        if (!policy.Delete) throw new ErpAccessDeniedException();
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti; listeyi yenileyin.", 409);
        verifySource();
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // input.Id is a voucher id, because Graph looks it up in dbo.BankaFisleri.
        var graph = await Graph(tx, input.Id, ct);
        if (input.Version != CashCardStore.Version(graph)) throw new CardRuleException("Fatura değişti. Listeyi yenileyin.", 409);
        if (graph.Invoice.GetValueOrDefault("Muhasebelesti") is true && !policy.ChangeAccounted) throw new CardRuleException("Muhasebeleşmiş fatura silinemez.", 409);
        // An invoice that a movement references through KrediMasrafOdemeFaturasi belongs to a loan
        // payment and can only be removed through CancelLinked.
        if ((await Rows(tx, "SELECT TOP(1) ID FROM dbo.BankaHareketleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND KrediMasrafOdemeFaturasi=@id", ct, ("@id", I(graph.Invoice, "BelgeId")))).Count > 0)
            throw new CardRuleException("Kredi ödemesine bağlı fatura ödeme fişinden silinir.", 409);
        await Remove(tx, graph, ct);
        // The document type maps back to the voucher type: 4 gives 54, any other gives 59.
        await ErpBusinessLog.Write(connection, tx, timeout, context.Bank.Company, context.Bank.UserId, context.Bank.UserName, 7, I(graph.Invoice, "Turu") == 4 ? 54 : 59, input.Id, "Banka hizmet faturası silindi", false, ct, true);
        await tx.CommitAsync(ct);
    }

    /// <summary>The invoice and its voucher graph, for the loan payment voucher's version.</summary>
    internal async Task<object> LinkedGraph(int invoiceId, SqlTransaction? tx, CancellationToken ct)
    {
        // Finds the invoice by BelgeId, then loads the graph through its BankaFisId, so the
        // voucher's type, department and hidden checks apply here too.
        var invoice = (await Rows(tx, "SELECT * FROM dbo.Belgeler" + (tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", invoiceId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return await Graph(tx, I(invoice, "BankaFisId"), ct);
    }

    /// <summary>
    /// An invoice a loan payment voucher created: it must be this company's, still active, a
    /// bought service, and referenced by that voucher's movements.
    /// </summary>
    internal async Task<BankLinkedInvoice> GuardLinked(int invoiceId, int voucher, SqlTransaction? tx, CancellationToken ct)
    {
        // The cast holds because LinkedGraph returns Graph's result.
        var graph = (BankLinkedInvoice)await LinkedGraph(invoiceId, tx, ct);
        // Only a bought service (document type 4) with Durumu 0 is accepted.
        if (I(graph.Invoice, "Turu") != 4 || I(graph.Invoice, "Durumu") != 0) throw new CardRuleException("Kredi hizmet faturası iptal edilmiş veya türü uyuşmuyor.", 409);
        // With voucher 0 this check is skipped. Otherwise the invoice is refused only when no
        // movement of this voucher references it while some other movement does, so an invoice
        // that no movement references passes.
        if (voucher > 0 && (await Rows(tx, "SELECT TOP(1) ID FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND BankaFisId=@voucher AND KrediMasrafOdemeFaturasi=@id", ct, ("@voucher", voucher), ("@id", invoiceId))).Count == 0
            && (await Rows(tx, "SELECT TOP(1) ID FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND KrediMasrafOdemeFaturasi=@id", ct, ("@id", invoiceId))).Count > 0)
            throw new CardRuleException("Kredi hizmet faturası başka bir ödeme fişine bağlı.", 409);
        return graph;
    }

    /// <summary>Removes the invoice a loan payment voucher created, with its own voucher, inside the payment's transaction.</summary>
    internal async Task CancelLinked(int invoiceId, int voucher, SqlTransaction tx, CancellationToken ct)
    {
        // There is no commit here. The payment's transaction commits or rolls back this removal
        // along with the rest of its work.
        var graph = await GuardLinked(invoiceId, voucher, tx, ct);
        if (graph.Invoice.GetValueOrDefault("Muhasebelesti") is true && !policy.ChangeAccounted) throw new CardRuleException("Muhasebeleşmiş kredi hizmet faturası iptal edilemez.", 409);
        await Remove(tx, graph, ct);
        await ErpBusinessLog.Write(connection, tx, timeout, context.Bank.Company, context.Bank.UserId, context.Bank.UserName, 7, 54, invoiceId, "Kredi hizmet faturası iptal edildi", false, ct, true);
    }

    /// <summary>
    /// Movements, voucher, lines and invoice are deleted in one batch, each filtered by company.
    /// </summary>
    async Task Remove(SqlTransaction tx, BankLinkedInvoice graph, CancellationToken ct)
        => await Rows(tx, "DELETE dbo.BankaHareketleri WHERE BankaFisId=@voucher AND SirketKodu=@company;DELETE dbo.BankaFisleri WHERE ID=@voucher AND SirketKodu=@company;DELETE dbo.BelgeDetaylari WHERE BelgeId=@id AND SirketKodu=@company;DELETE dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company",
            ct, ("@voucher", I(graph.Invoice, "BankaFisId")), ("@id", I(graph.Invoice, "BelgeId")));

    /// <summary>
    /// The invoice of a type 54/59 voucher with its lines. A missing voucher, one of another type
    /// or company, and one out of the user's departments are denied.
    /// </summary>
    async Task<BankLinkedInvoice> Graph(SqlTransaction? tx, int voucher, CancellationToken ct)
    {
        // The lock hint is added only inside a transaction, so plain reads take no update locks.
        var hint = tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        var head = (await Rows(tx, "SELECT Turu,BolumKodu,GizliBelge FROM dbo.BankaFisleri" + hint + " WHERE ID=@id AND SirketKodu=@company", ct, ("@id", voucher))).SingleOrDefault();
        // A voucher of any type other than 54 or 59 is denied just like a missing one.
        if (head is null || I(head, "Turu") is not (54 or 59) || !context.Department(head["BolumKodu"]) || head.GetValueOrDefault("GizliBelge") is true && !context.CanHidden) throw new ErpAccessDeniedException();
        // A voucher with no invoice is a conflict, not a denial. If two invoices share the
        // voucher, SingleOrDefault throws.
        var invoice = (await Rows(tx, "SELECT * FROM dbo.Belgeler" + hint + " WHERE BankaFisId=@id AND SirketKodu=@company", ct, ("@id", voucher))).SingleOrDefault() ?? throw new CardRuleException("Banka fişinin faturası bulunamadı.", 409);
        var lines = await Rows(tx, "SELECT * FROM dbo.BelgeDetaylari" + hint + " WHERE BelgeId=@id AND SirketKodu=@company ORDER BY ID", ct, ("@id", invoice["BelgeId"]));
        return new(invoice, lines);
    }

    /// <summary>
    /// The table schema is read on every call.
    /// </summary>
    async Task<int> Store(SqlTransaction tx, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(connection, tx, table, timeout, ct);
        // Decimal values are replaced in the caller's dictionary by the result of ComputedDecimal
        // before validation.
        foreach (var f in values.Keys.ToArray()) if (values[f] is decimal d) values[f] = SqlRecordSchema.ComputedDecimal(schema, f, d);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, key, id, values, timeout, ct);
    }
}
