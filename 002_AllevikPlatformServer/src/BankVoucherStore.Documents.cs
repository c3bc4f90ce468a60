/*
 * Reads, prints and writes bank vouchers for one company, working on the shared connection
 * together with the helpers of this partial store. Each public entry point either opens its own
 * serializable transaction or borrows a caller's, puts it in the transaction field, and clears
 * that field in a finally block, so calls must not overlap. Opening a voucher builds an editor
 * payload with account and customer names added; printing validates, reads a flat report table and
 * later rechecks it before counting the print. Linked entry points write or delete vouchers inside
 * a parent transaction that they never commit or dispose.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Data.Common;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace Allevik.Platform.Server;

internal sealed partial class BankVoucherStore
{
    /// <summary>
    /// Returns the editor payload for an existing voucher, or for a copy of it when copy is true; a
    /// copy has id 0, is not marked editable and keeps sourceId pointing at the original.
    /// </summary>
    internal async Task<object> OpenDocument(int id, bool copy, CancellationToken ct)
    {
        // Rejected before any transaction is opened, so a bad id costs no locks.
        if (id <= 0) throw new ArgumentException("Kaynak banka fişini seçin.");
        // Serializable keeps the header, movements and looked-up accounts consistent with each
        // other while they are read; disposing without a commit in the finally block rolls the
        // transaction back when anything throws.
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            var source = await Header(id, ct);
            var type = I(source, "Turu");
            BankVoucherDocumentRules.DemandType(type);
            // The copy rule is checked only when copying and also takes the header's FaturaModulu
            // flag.
            if (copy) BankVoucherDocumentRules.DemandCopy(type, B(source, "FaturaModulu"));
            var items = await Movements(id, ct);
            // A separate dictionary, so the copy filter below never touches source, which still
            // feeds the version of a non-copy.
            var header = new Row(source);
            foreach (var row in items)
            {
                // Names are added to every row before copy filtering; the line filter keeps
                // HesapKodu, HesapAdi and the other added names, so a copy still shows them.
                var account = await Account(I(row, "BankaId"), false, ct);
                row["HesapKodu"] = account["HesapKodu"];
                row["HesapAdi"] = account["HesapAdi"];
                if (I(row, "GirisBankaId") > 0)
                {
                    var incomingBank = await Account(I(row, "GirisBankaId"), false, ct);
                    row["GirisHesapKodu"] = incomingBank["HesapKodu"];
                    row["GirisHesapAdi"] = incomingBank["HesapAdi"];
                }
                if (I(row, "CariId") > 0)
                {
                    var customer = await Customer(I(row, "CariId"), false, ct);
                    row["CariKodu"] = customer["Kodu"];
                    row["CariAdi"] = customer["Adi"];
                }
            }
            // A copy keeps only user-enterable header and line fields and drops the rest, such as
            // audit columns and row ids.
            if (copy)
            {
                var headerFields = new HashSet<string>(new[] { "Turu", "Tarih", "BolumKodu", "BelgeNo", "PlasiyerId", "Durumu", "Aciklama", "GizliAciklama", "GizliBelge" });
                header = header.Where(p => headerFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
                // The voucher number is blanked so the copy gets its own number when saved.
                header["No"] = "";
                var lineFields = new HashSet<string>(new[] { "BankaId", "GirisBankaId", "CariId", "DovizTuru", "DovizKuru", "DovizTutar", "Tutar", "Borc", "Alacak", "Komisyon", "GirisBankaDovizTuru", "GirisBankaDovizKuru", "GirisBankaDovizTutar", "ProjeId", "PlasiyerId", "Tarih", "Aciklama", "CariHesapNo", "CariIban", "HesapKodu", "HesapAdi", "GirisHesapKodu", "GirisHesapAdi", "CariKodu", "CariAdi" });
                // Rows flagged VirmanSatirHareketi are dropped from a copy, and the remaining rows
                // keep only the listed keys.
                items = items.Where(r => !B(r, "VirmanSatirHareketi")).Select(r => r.Where(p => lineFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)).ToList();
                // Id 0 marks each copied line as new.
                foreach (var row in items) row["ID"] = 0;
            }
            // A copy carries the same empty-object version that Fresh uses, while an opened
            // voucher's version is taken over its source header and enriched rows.
            var result = new
            {
                id = copy ? 0 : id, type, header = Clone(header), items = items.Select(Clone).ToArray(),
                version = copy ? Version(new { }) : Version(new { source, items }), scope = context.Scope,
                editable = !copy, copy, sourceId = id, canHidden = context.CanHidden, hiddenDefault = context.HiddenDefault,
                triState = context.TriState, specialDate = context.SpecialDate, projectRequired = context.ProjectRequired,
                accountingPrompt = context.AccountingPrompt, closingPrompt = context.ClosingPrompt
            };
            // Committed although nothing was written, which ends the transaction and releases its
            // range locks.
            await tx.CommitAsync(ct);
            return result;
        }
        finally
        {
            // Cleared before disposal so helpers called later do not pick up a finished
            // transaction.
            transaction = null;
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds the flat print table from the shared transaction: one row per movement in h.ID order,
    /// joined with header and bank-account columns and limited to the current company. LEFT JOINs
    /// keep a movement whose account or currency row is missing, with those columns null; HesapTuru
    /// values 0 to 6 get a display name and any other value gets an empty string.
    /// </summary>
    private async Task<ReportDataTable> PrintTable(int id, CancellationToken ct)
    {
        var data = await SqlReportTable.Read(connection, transaction, "BankaFisi",
            """
            SELECT h.ID,h.Tarih,h.Tutar,h.Borc,h.Alacak,h.Aciklama,h.DovizKuru,h.DovizTuru,h.DovizTutar,h.Komisyon,
            f.EkAciklama,f.EklemeZamani,f.EkleyenKullaniciAdiSoyadi,f.DuzeltenKullaniciAdiSoyadi,f.DuzeltmeZamani,f.Muhasebelesti,f.MuhasebeFisId,
            f.ID FisId,f.Aciklama FisAciklama,f.No,f.BelgeNo,f.GizliBelge,f.YazdirilmaSayisi,f.Tutar FisToplami,
            b.BankaId,b.Aktif,b.BolumKodu,b.HesapAdi,b.HesapKodu,b.HesapNo,b.HesapTuru,b.Iban,b.Il,b.Ilce,b.KrediLimiti,b.Sube,b.SubeKodu,b.TeminatTutari,b.ID HesapId,b.OzelKodu,
            ISNULL(d.MerkezBankasıKodu,N'') DovizturuSozel,
            CASE b.HesapTuru WHEN 0 THEN N'Ticari Hesap' WHEN 1 THEN N'Kredi Hesabı' WHEN 2 THEN N'Kredi Kartına Bağlı Hesabı' WHEN 3 THEN N'Visa Blokaj Hesabı' WHEN 4 THEN N'Çek Tahsil Hesabı' WHEN 5 THEN N'Senet Tahsil Hesabı' WHEN 6 THEN N'Vadeli Hesap' ELSE N'' END TurAdi,
            b.SirketKodu,ISNULL(b.CanliBakiye,0) CanliBakiye,b.CanliBakiyeTarihi
            FROM dbo.BankaFisleri f WITH(HOLDLOCK) JOIN dbo.BankaHareketleri h WITH(HOLDLOCK) ON h.BankaFisId=f.ID
            LEFT JOIN dbo.BankaHesaplari b WITH(HOLDLOCK) ON b.ID=h.BankaId LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru
            WHERE f.ID=@id AND f.SirketKodu=@company ORDER BY h.ID
            """, timeout, ct, ("@id", id), ("@company", Bank.Company));
        return data;
    }

    /// <summary>
    /// Checks that a voucher may be printed: its type must pass DemandType, it must have at least
    /// one movement, and the department of every movement's bank account must be allowed by the
    /// context.
    /// </summary>
    private async Task DemandPrint(int id, CancellationToken ct)
    {
        var header = await Header(id, ct);
        BankVoucherDocumentRules.DemandType(I(header, "Turu"));
        var items = await Movements(id, ct);
        if (items.Count == 0) throw new CardRuleException("Banka fişinin baskı kalemi yok.");
        foreach (var row in items)
        {
            var account = await Account(I(row, "BankaId"), false, ct);
            if (!context.Department(account["BolumKodu"])) throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Validates and reads the print table in one serializable transaction, so the rows returned
    /// match the state that was checked.
    /// </summary>
    internal async Task<ReportDataTable> PrintRows(int id, CancellationToken ct)
    {
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            await DemandPrint(id, ct);
            var data = await PrintTable(id, ct);
            await tx.CommitAsync(ct);
            return data;
        }
        finally { transaction = null; await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Records a finished print: revalidates, rereads the table and compares its Version with the
    /// table the caller printed, then increments the print counter and writes a business log entry,
    /// all in one transaction.
    /// </summary>
    internal async Task RecordPrint(int id, ReportDataTable expected, CancellationToken ct)
    {
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            await DemandPrint(id, ct);
            var current = await PrintTable(id, ct);
            // Any change between preparation and recording makes the versions differ and aborts
            // before the counter moves.
            if (Version(current) != Version(expected)) throw new CardRuleException("Fiş baskı hazırlanırken değişti; çıktıyı yeniden hazırlayın.");
            // ISNULL turns a null counter into 1 on the first print. PrintTable selects
            // YazdirilmaSayisi, so tables read after this update carry the new count.
            await Execute("UPDATE dbo.BankaFisleri SET YazdirilmaSayisi=ISNULL(YazdirilmaSayisi,0)+1 WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", Bank.Company));
            await ErpBusinessLog.Write(connection, tx, timeout, Bank.Company, Bank.UserId, Bank.UserName, 7, 3, id, "Banka fişi yazdırma", false, ct);
            await tx.CommitAsync(ct);
        }
        finally { transaction = null; await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Shapes the editor payload; header may be null, as from Fresh, and numberLength is 16 only
    /// when the context limits numbers.
    /// </summary>
    private object EditorResult(int id, int type, Dictionary<string, object> header, List<Dictionary<string, object>> items, string version) =>
        new
        {
            id, type, header = header == null ? null : Snap(header), items = items.Select(Snap), version, scope = context.Scope,
            blankNumberAllowed = BankVoucherRules.BlankNumberAllowed(type), numberLength = context.LimitNumber ? 16 : (int?)null, canHidden = context.CanHidden,
            hiddenDefault = context.HiddenDefault, triState = context.TriState, specialDate = context.SpecialDate, projectRequired = context.ProjectRequired,
            accountingPrompt = context.AccountingPrompt, closingPrompt = context.ClosingPrompt
        };

    /// <summary>
    /// A blank editor for a new voucher of the given type, rejected by BankVoucherRules.Demand
    /// first; the empty-object version matches that of a copy in OpenDocument.
    /// </summary>
    internal object Fresh(int type)
    {
        BankVoucherRules.Demand(type);
        return EditorResult(0, type, null, [], Version(new { }));
    }

    /// <summary>
    /// Saves the voucher through Save inside the parent transaction and, through the callback that
    /// receives the saved id, stamps the finance fields on the header and on the linked customer
    /// rows.
    /// </summary>
    internal Task<int> CreateFinanceEntry(BankVoucherSave input, string specialCode, string documentNumber,
        int project, DateTime due, SqlTransaction parent, CancellationToken ct) => Save(input, ct, async (_, id, token) =>
    {
        // Only Ozelkod and ProjeId are written to the header here; the rest comes from Save.
        await Write("BankaFisleri", id, new Row { ["Ozelkod"] = specialCode, ["ProjeId"] = project },
            token, false);
        // Customer rows are found through HareketModul 7 and HareketBelgeId equal to a bank
        // movement id, the same link SaveLinkedIncomingEft writes, and each gets the document
        // number, special code and due date.
        foreach (var row in await Movements(id, token))
            foreach (var voucher in await Rows("SELECT ID FROM dbo.CariHareketleri WHERE SirketKodu=@company AND HareketModul=7 AND HareketBelgeId=@id",
                token, ("@company", Bank.Company), ("@id", I(row, "ID"))))
                await Write("CariHareketleri", I(voucher, "ID"), new Row
                {
                    ["BelgeNo"] = documentNumber,
                    ["BelgeOzelKodu"] = specialCode,
                    ["Vade"] = due
                }, token, false);
    }, parent, false, input.Type == 11);

    /// <summary>
    /// Checks whether the bank receipt linked to a collection could be deleted and returns its id
    /// with a version of its graph, without deleting anything.
    /// </summary>
    internal async Task<LinkedReceiptDelete> StationDeletePreview(int collectionId, SqlTransaction parent,
        CancellationToken ct)
    {
        // The caller's transaction must be on this store's connection and no other operation may
        // be running.
        if (transaction != null || parent.Connection != connection)
            throw new InvalidOperationException("Bağlı fiş aynı transaction içinde okunmalıdır.");
        var link = await new StationBankReceiptLinks(connection, Bank.Company, timeout).Demand(collectionId, parent, ct);
        // Both fields stay set only while the guard runs; deletingStationReceiptId is reset to 0
        // afterwards.
        transaction = parent;
        deletingStationReceiptId = link.BankReceiptId;
        try
        {
            var header = await Header(link.BankReceiptId, ct);
            var items = await Movements(link.BankReceiptId, ct);
            await GuardExisting(header, items, ct);
            return new(link.BankReceiptId, 0, context.Scope, Version(await Graph(link.BankReceiptId, ct)));
        }
        finally { transaction = null; deletingStationReceiptId = 0; }
    }

    /// <summary>
    /// Deletes the bank receipt linked to a collection inside the caller's transaction.
    /// </summary>
    internal async Task DeleteStationReceipt(int collectionId, BankVoucherCommand input,
        SqlTransaction parent, CancellationToken ct)
    {
        if (transaction != null || parent.Connection != connection)
            throw new InvalidOperationException("Bağlı fiş aynı transaction içinde silinmelidir.");
        var link = await new StationBankReceiptLinks(connection, Bank.Company, timeout).Demand(collectionId, parent, ct);
        // The id sent by the client must be the receipt that the collection actually links to; any
        // other id is refused.
        if (link.BankReceiptId != input.Id) throw new ErpAccessDeniedException();
        // The parent transaction is passed straight to Delete rather than stored in the
        // transaction field.
        deletingStationReceiptId = link.BankReceiptId;
        try { await Delete(input, ct, parent); }
        finally { deletingStationReceiptId = 0; }
    }

    /// <summary>
    /// Writes an incoming EFT voucher as three rows in the parent transaction: a header of type 2,
    /// one bank movement and one customer movement. It returns the voucher id, its number and the
    /// bank movement id.
    /// </summary>
    internal async Task<LinkedReceiptResult> SaveLinkedIncomingEft(LinkedEftReceipt input,
        SqlTransaction parent, CancellationToken ct)
    {
        // Refuses to run while another operation holds the transaction field, since the parent is
        // stored there below.
        if (transaction != null) throw new InvalidOperationException("Bağlı banka işlemi zaten sürüyor.");
        SourceReceiptReferences.Demand(connection, parent, Bank.Access, input.Department,
            input.Hidden == true, context.CanHidden);
        transaction = parent;
        try
        {
            // A lock row for module 7 or -1 whose Baslangic–Bitis range contains the date blocks
            // the write; HOLDLOCK keeps such a row from being added before commit.
            if ((await Rows("""
                SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK)
                WHERE SirketKodu=@company AND KitlenenModul IN(7,-1) AND Baslangic<=@date AND Bitis>=@date
                """, ct, ("@company", Bank.Company), ("@date", input.Date))).Count > 0)
                throw new CardRuleException("İlgili tarih banka modülü için kilitli.");
            // The result is discarded; the call only checks that the bank account can be read.
            await Account(input.BankId, false, ct);
            await SourceReceiptReferences.Customer(connection, parent, Bank.Company, Bank.Access,
                input.CustomerId, false, false, timeout, ct);
            // The returned number goes to the header, the bank movement and the customer movement,
            // and also serves as the customer row's BelgeNo.
            var number = await SourceReceiptReferences.Number(connection, parent, new(Bank.Company, Bank.UserId,
                input.Department, 7, 2), input.Number, "BankaFisleri", "ID", timeout, ct, true);
            // One timestamp and one actor label are shared by all three rows.
            var now = DateTime.Now;
            var actor = Bank.UserName + " · Web App";
            var id = await Write("BankaFisleri", 0, new Row { ["GizliBelge"] = input.Hidden, ["SirketKodu"] = Bank.Company,
                ["Tarih"] = input.Date, ["Aciklama"] = input.Description, ["BelgeNo"] = input.DocumentNumber, ["Durumu"] = (short)0,
                ["No"] = number, ["PlasiyerId"] = 0, ["Turu"] = (short)2, ["Tutar"] = input.Amount,
                ["BolumKodu"] = input.Department, ["EklemeZamani"] = now, ["EkleyenKullaniciAdiSoyadi"] = actor,
                ["EkleyenKullaniciId"] = Bank.UserId, ["EntegrasyonKaydi"] = true, ["SozlesmeOdemePlaniId"] = 0,
                ["ProjeId"] = input.ProjectId }, ct, true);
            // HareketBelgeId points the movement back at the new voucher header.
            var bankMovement = await Write("BankaHareketleri", 0, new Row
            {
                ["BankaId"] = input.BankId, ["SozlesmePesinatOdemesi"] = false, ["SozlesmeId"] = 0,
                ["CariId"] = input.CustomerId, ["Aciklama"] = input.Description,
                ["DovizKuru"] = input.Rate, ["GirisBankaDovizKuru"] = input.Rate, ["GizliBelge"] = input.Hidden,
                ["Tutar"] = input.Amount, ["BankaFisId"] = id, ["BolumKodu"] = input.Department,
                ["SirketKodu"] = Bank.Company, ["PlasiyerId"] = 0, ["Tarih"] = input.Date, ["KayitTarihi"] = now,
                ["No"] = number, ["Turu"] = (short)2, ["HareketModul"] = 7, ["HareketBelgeId"] = id,
                ["Komisyon"] = input.Commission, ["DovizTuru"] = (short)input.CurrencyId,
                ["ProjeId"] = input.ProjectId, ["IslemFisiMuhasebeHesapId"] = 0,
                ["DovizTutar"] = input.ForeignAmount, ["GirisBankaDovizTutar"] = input.ForeignAmount,
                ["Borc"] = input.Amount, ["Alacak"] = 0m }, ct, true);
            // The customer row links to the bank movement id rather than the header, and mirrors
            // its amount: for an Amount of 100 the bank movement has Borc 100, while this row has
            // Alacak 100, Borc 0 and AcikTutar 100.
            await SqlRecordWriter.WriteSourceReceipt(connection, parent, "CariHareketleri", "ID", 0,
                new Row { ["Aciklama"] = Allevik.Platform.Application.BankRules.TypeName(2) + " " + input.Description,
                    ["BolumKodu"] = input.Department, ["CariId"] = input.CustomerId, ["HareketBelgeId"] = bankMovement,
                    ["HareketModul"] = 7, ["SirketKodu"] = Bank.Company, ["Turu"] = (short)72, ["Tutar"] = input.Amount,
                    ["DovizTutar"] = input.ForeignAmount, ["DovizTuru"] = (short)input.CurrencyId, ["DovizKuru"] = input.Rate,
                    ["ProjeId"] = input.ProjectId, ["PlasiyerId"] = 0, ["BelgeOzelKodu"] = null, ["BelgeNo"] = number,
                    ["AmbarId"] = -1, ["GizliBelge"] = input.Hidden, ["Tarih"] = input.Date, ["Vade"] = input.Date,
                    ["KayitTarihi"] = now, ["No"] = number, ["KaydedenKullanici"] = actor, ["GirisCikisKodu"] = (short)1,
                    ["Alacak"] = input.Amount, ["Borc"] = 0m, ["AcikTutar"] = input.Amount }, timeout, ct);
            await ErpBusinessLog.Write(connection, parent, timeout, Bank.Company, Bank.UserId, Bank.UserName, 7, 1, id, "Bağlı Gelen Eft fişi eklendi", true, ct);
            return new(id, number, bankMovement);
        }
        finally { transaction = null; }
    }

    /// <summary>
    /// Lists loans (type 10) or credit cards (type 13) for a payment picker, matching search as a
    /// substring of the code and name joined by a space.
    /// </summary>
    internal async Task<object> PaymentAccounts(int type, string search, CancellationToken ct)
    {
        if (type is not (10 or 13)) throw new ArgumentException("Ödeme türü geçersiz.");
        // A null search becomes an empty string below, and an empty search matches every row.
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        // Closed loans are excluded; a null Kapandi counts as open.
        var sql = type == 10 ? "SELECT Id accountId,No code,Aciklama name,BolumKodu,BankaHesapId bankId,DovizTuru currencyId FROM dbo.Kredi WHERE SirketKodu=@company AND ISNULL(Kapandi,0)=0 AND (@search=N'' OR CHARINDEX(@search,ISNULL(No,N'')+N' '+ISNULL(Aciklama,N''))>0) ORDER BY No,Id" : "SELECT Id accountId,KartSon4No code,KartAdi name,YetkiKodu,BankaHesapId bankId FROM dbo.KrediKartlari WHERE SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,ISNULL(KartSon4No,N'')+N' '+ISNULL(KartAdi,N''))>0) ORDER BY KartSon4No,Id";
        var rows = await Rows(sql, ct, ("@company", Bank.Company), ("@search", search ?? ""));
        // All of the company's bank accounts are read once so the linked-account check runs in
        // memory.
        var banks = await Rows("SELECT ID,YetkiKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company", ct, ("@company", Bank.Company));
        // context is filtered in memory. Loans are checked by department, cards by authority code,
        // and each needs its linked bank account to exist and be permitted. At most 101 rows are
        // returned. A code of "1234" with id 5 shows as "1234 #5". Cards have no currency column,
        // so currencyId is null for them.
        return new { value = rows.Where(r => (type == 10 ? context.Department(r["BolumKodu"]) : context.Code(r["YetkiKodu"])) && banks.Any(b => Equals(b["ID"], r["bankId"]) && context.Code(b["YetkiKodu"]))).Take(101).Select(r => new { accountId = r["accountId"], code = r["code"], text = Convert.ToString(r["code"]) + " #" + r["accountId"], name = r["name"], bankId = r["bankId"], currencyId = r.GetValueOrDefault("currencyId") }) };
    }

    /// <summary>
    /// Creates an invoice store on the same connection; a missing policy becomes one with all six
    /// flags false, and verifySource is used when verifyInvoiceSource is null.
    /// </summary>
    private BankInvoiceStore InvoiceStore() =>
        new(connection, context, invoicePolicy ?? new(false, false, false, false, false, false), timeout, verifyInvoiceSource ?? verifySource);
}
