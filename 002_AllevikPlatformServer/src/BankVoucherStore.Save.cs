/*
 * Saves a bank voucher and its lines: it checks the input, then rewrites the voucher header, its
 * bank movements, transfer counter-movements and customer ledger rows inside one SQL transaction.
 * Save opens its own serializable transaction unless a parent transaction is passed in, and stores
 * the active one in the shared transaction field so helper calls run on it; the field is cleared
 * again in the finally block. Validation runs first and collects each line's resolved bank,
 * customer, date and amounts into a list. Old linked effects are then reversed and old movements
 * removed before new rows are written. After that, numbering is consumed, the business log is
 * written, the optional beforeCommit callback runs, and only an owned transaction is committed.
 */
namespace Allevik.Platform.Server;
using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Allevik.Platform.Application;
sealed partial class BankVoucherStore
{
    /// <summary>
    /// Returns the saved voucher id: the new id for Id 0, or the id Write returns when updating.
    /// beforeCommit runs inside the transaction with that id, so callers can add work that commits
    /// or rolls back together with the voucher.
    /// </summary>
    internal async Task<int> Save(BankVoucherSave input, CancellationToken ct, Func<SqlTransaction, int, CancellationToken, Task>? beforeCommit = null, SqlTransaction? parent = null, bool liveIntegration = false, bool financeQuickEntry = false)
    {
        // A scope mismatch with the current context fails with 409 before any database work, so a
        // voucher opened under another user, company or period is never saved.
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket/dönem değişti; fişi yeniden açın.", 409);
        BankVoucherRules.Demand(input.Type);
        // Header rules: Id is never negative, Status is only 0 or 1, the text fields are non-null,
        // and there are 1 to 1000 non-null lines. NumberMode must be one of the three listed
        // modes.
        if (input.Id < 0 || input.Status is < 0 or > 1 || input.Description is null || input.PrivateDescription is null || input.DocumentNumber is null || input.Lines is null || input.Lines.Count is < 1 or > 1000 || input.Lines.Any(l => l is null) || input.NumberMode is not ("manual" or "standard" or "dynamic")) throw new ArgumentException("Fiş başlığı, numarası veya kalemleri geçersiz.");
        // These single-line types later take the header BankaId from values[0], so a second line
        // would have no place in the header.
        if (input.Type is 7 or 10 or 13 or 51 or 52 && input.Lines.Count != 1) throw new ArgumentException("Bu fiş türü tek ana hareket içerir.");
        if (input.Type is 11 && (input.Lines.Count != 1 || input.Lines[0].Commission != 0)) throw new ArgumentException("İşlem fişi tek banka hareketi içerir; komisyon ayrı işlemle kaydedilmelidir.");
        // Passing a department the context rejects, or asking for a hidden voucher without hidden
        // rights, gives an access-denied error rather than a validation error.
        if (!context.Department(input.Department) || input.Hidden is true && !context.CanHidden) throw new ErpAccessDeniedException();
        if (input.Type is 51 or 52 && string.IsNullOrWhiteSpace(input.DocumentNumber)) throw new ArgumentException("Belge no boş olamaz.");
        // The final number is resolved before the transaction, so the length check and the
        // duplicate check inside the transaction both test this derived value.
        var number = BankVoucherRules.Number(input.Type, input.Number);
        AssertOpen();
        // When a parent transaction is given, owned stays null: this method then neither commits
        // nor disposes, and the caller owns the outcome.
        var owned = parent is null ? (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct) : null;
        try
        {
            var t = parent ?? owned!;
            // Other steps read this field instead of t, such as the blacklist guard and the
            // live-integration schema read, so it must be set before the first query.
            transaction = t;
            // Quick entry and live integration only create new vouchers, each limited to its own
            // set of types.
            if (financeQuickEntry && (input.Id != 0 || input.Type is not 11)) throw new ArgumentException("Finans hızlı işlem türü geçersiz.");
            if (liveIntegration && (input.Id != 0 || input.Type is not (2 or 4 or 6 or 11))) throw new ArgumentException("Canlı entegrasyon türü geçersiz.");
            var old = input.Id > 0 ? await Header(input.Id, ct) : null;
            DocumentVisibilityRules.Demand(input.Hidden, old?.GetValueOrDefault("GizliBelge") as bool?, old is not null, context.CanHidden, context.TriState);
            // The 16-character limit applies only to new vouchers or changed numbers, so an
            // existing longer number can be saved again unchanged.
            if (context.LimitNumber && number.Length > 16 && (old is null || S(old, "No") != number)) throw new ArgumentException("Fiş numarası en fazla 16 karakter olabilir.");
            var oldItems = input.Id > 0 ? await Movements(input.Id, ct) : new();
            // Optimistic concurrency check. A new voucher must send the version of an empty
            // object, and an existing one must match the version of its current graph; otherwise
            // the save fails with 409.
            if (input.Version != (old is null ? Version(new { }) : Version(await Graph(input.Id, ct)))) throw new CardRuleException("Fiş veya bağlı kayıtlar değişti. Yeniden açın.", 409);
            if (old is not null && I(old, "Turu") != input.Type) throw new ArgumentException("Kayıtlı fiş türü değiştirilemez.");
            if (old is not null) await GuardExisting(old, oldItems, ct);
            await GuardDate(input.Date, ct);
            // Under the serializable transaction, HOLDLOCK keeps the department row locked until
            // commit, so it cannot disappear while the voucher is written.
            if ((await Rows("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@dept AND SirketKodu=@company", ct, ("@dept", input.Department), ("@company", Bank.Company))).Count != 1) throw new ErpAccessDeniedException();
            // UPDLOCK with HOLDLOCK locks the company, type and number range, so a concurrent save
            // cannot claim the same number before commit. ID<>@id stops an existing voucher from
            // matching itself.
            if ((await Rows("SELECT ID FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND ID<>@id", ct, ("@company", Bank.Company), ("@type", input.Type), ("@no", number), ("@id", input.Id))).Count > 0) throw new CardRuleException("Bu tür ve numarada kayıtlı banka fişi var.", 409);
            // && binds tighter than ||: type 3 requires a salesperson if either flag is set, type
            // 1 only with SalespersonRequired, and type 4 only with PurchaseSalespersonRequired.
            if ((input.Type is 1 or 3 && context.SalespersonRequired || input.Type is 3 or 4 && context.PurchaseSalespersonRequired) && input.SalespersonId <= 0) throw new ArgumentException("Satış Tems(Plasiyer) seçimi zorunludur.");
            await Reference("Plasiyer", "PlasiyerId", input.SalespersonId, ct);
            var values = new List<(BankVoucherLine Line, Dictionary<string, object?> Bank, Dictionary<string, object?>? Customer, DateTime Date, decimal Debit, decimal Credit, decimal Amount)>();
            foreach (var source in input.Lines)
            {
                var l = source;
                // A positive line id must match an old movement that is not a counter-side row
                // (VirmanSatirHareketi), so counter rows can never be edited directly. Rate must
                // be strictly positive.
                if (l.Id < 0 || (l.Id > 0 && !oldItems.Any(h => I(h, "ID") == l.Id && !B(h, "VirmanSatirHareketi"))) || l.Commission < 0 || l.ForeignAmount < 0 || l.Rate <= 0 || l.CounterForeignAmount < 0) throw new ArgumentException("Kalem kimliği, komisyon veya döviz bilgisi geçersiz.");
                // Each linked-record type rewrites the line through its own Prepare step. All
                // other types must leave the matching link fields at zero.
                if (input.Type is 51 or 52) l = await PrepareDbs(input, l, oldItems, ct);
                else if (l.DbsRecordId != 0) throw new ArgumentException("Bu türde DBS kaydı kullanılamaz.");
                if (input.Type is 7) l = await PreparePos(input, l, ct);
                else if (l.PosMovementId != 0) throw new ArgumentException("Bu türde POS çözümü kullanılamaz.");
                if (input.Type is 10 or 13) l = await PreparePayment(input, l, ct);
                else if (l.LoanId != 0 || l.CardId != 0 || l.LoanPlanId != 0 || l.CreateExpenseInvoice) throw new ArgumentException("Bu türde kredi/kart bağlantısı kullanılamaz.");
                var bank = await Account(l.BankId, true, ct);
                // A customer is loaded only for types 1 to 4, 51 and 52. The second argument is
                // true only when the customer did not appear on the voucher's old movements.
                var customer = input.Type is >= 1 and <= 4 or 51 or 52 ? await Customer(l.CustomerId, !oldItems.Any(h => I(h, "CariId") == l.CustomerId), ct) : null;
                if (CustomerBlacklistRules.BankVoucherBlocked(input.Type)) await CustomerBlacklistGuard.Demand(connection, transaction, Bank.Company, l.CustomerId, timeout, ct);
                if (context.ProjectRequired && l.ProjectId <= 0) throw new ArgumentException("Her kalemde proje seçilmelidir.");
                await Reference("ProjeKodlari", "Id", l.ProjectId, ct);
                await Reference("Plasiyer", "PlasiyerId", l.SalespersonId, ct);
                // The currency must exist. Ids of 1 or below are treated as the local currency and
                // must use a rate of exactly 1.
                if ((await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id", ct, ("@id", l.CurrencyId))).Count != 1 || (l.CurrencyId <= 1 && l.Rate != 1)) throw new ArgumentException("İşlem döviz türü ve kurunu kontrol edin.");
                (decimal Debit, decimal Credit, decimal Amount) amounts;
                if (input.Type is 11)
                {
                    // Type 11 records a bank movement against an accounting leaf account, so a
                    // customer or counter bank is rejected.
                    if (l.CustomerId is not 0 || l.CounterBankId is not 0) throw new ArgumentException("İşlem fişinde cari veya karşı banka seçilemez.");
                    if (!liveIntegration && !financeQuickEntry && l.AccountingAccountId <= 0) throw new ArgumentException("Muhasebe alt hesabı seçilmelidir.");
                    var leaf = await Rows("SELECT r.Id FROM dbo.MuhasebeHesapPlani r WITH(HOLDLOCK) WHERE r.Id=@id AND r.SirketKodu=@company AND " + SqlCardCodeLookup.AccountingLeaf("r"), ct, ("@id", l.AccountingAccountId), ("@company", Bank.Company));
                    // Read as (!live && !quick) || account != 0: the leaf check is skipped only
                    // when a live or quick-entry save leaves the account at 0.
                    if (!liveIntegration && !financeQuickEntry || l.AccountingAccountId != 0) if (leaf.Count != 1) throw new ArgumentException("Muhasebe hesabı bu şirkette bulunamadı veya alt hesap değil.");
                    var (Debit, Credit, Amount, ForeignAmount) = BankVoucherRules.TransactionAmounts(l.Debit, l.Credit, l.Rate);
                    amounts = (Debit, Credit, Amount);
                    // For live integration the three amounts come from
                    // SqlRecordSchema.ComputedDecimal on the BankaHareketleri schema row, each
                    // given the value just computed.
                    if (liveIntegration)
                    {
                        SqlTransaction current = transaction!;
                        var row = (await SqlRecordSchema.Read(connection, current, "BankaHareketleri", timeout, ct))!;
                        amounts = (SqlRecordSchema.ComputedDecimal(row, "Borc", Debit), SqlRecordSchema.ComputedDecimal(row, "Alacak", Credit), SqlRecordSchema.ComputedDecimal(row, "Tutar", Amount));
                    }
                    // The foreign amount from TransactionAmounts replaces the client's value for
                    // type 11.
                    l = l with { ForeignAmount = ForeignAmount };
                }
                else
                {
                    if (l.AccountingAccountId != 0) throw new ArgumentException("Bu fiş türünde işlem muhasebe hesabı kullanılamaz.");
                    amounts = BankVoucherRules.Amounts(input.Type, l.Amount, l.Debit, l.Credit);
                }
                // For local-currency lines the foreign amount is forced to equal the local amount,
                // e.g. amount 250 at rate 1 gives a foreign amount of 250.
                if (l.CurrencyId <= 1) l = l with { ForeignAmount = amounts.Amount };
                else if (l.ForeignAmount <= 0) throw new ArgumentException("Dövizli satırda döviz tutarı sıfırdan büyük olmalıdır.");
                if (input.Type is 5 or 6)
                {
                    // For transfers the counter account must differ from the source bank and have
                    // a valid currency and rate. A local counter currency (id 1 or below) needs
                    // rate 1.
                    if (l.CounterBankId == l.BankId || l.CounterRate <= 0 || l.CounterCurrencyId <= 0 || l.CounterCurrencyId <= 1 && l.CounterRate != 1) throw new ArgumentException("Karşı banka hesabı ve kuru geçersiz.");
                    await Account(l.CounterBankId, true, ct);
                    if ((await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id", ct, ("@id", l.CounterCurrencyId))).Count != 1) throw new ArgumentException("Karşı hesap dövizi geçersiz.");
                }
                if (input.Type is 5 or 6)
                {
                    // A local-currency counter side copies the line amount, just as the main side
                    // does.
                    if (l.CounterCurrencyId <= 1) l = l with { CounterForeignAmount = amounts.Amount };
                    else if (l.CounterForeignAmount <= 0) throw new ArgumentException("Karşı hesap döviz tutarı sıfırdan büyük olmalıdır.");
                }
                // A line date is used only with SpecialDate and only when it falls after
                // 1900-01-01 and before now plus two days. For example, a date next week falls
                // back to the header date.
                var date = context.SpecialDate && l.Date is { } v && v > new DateTime(1900, 1, 1) && v < DateTime.Now.AddDays(2) ? v : input.Date;
                // Each chosen line date goes through the same GuardDate check as the header date.
                await GuardDate(date, ct);
                values.Add((l, bank, customer, date, amounts.Debit, amounts.Credit, amounts.Amount));
            }
            // Positive ids must be unique, while new lines (id 0) are not counted. For example,
            // ids 5, 5, 0 give one distinct id against two positive ids, so the save is rejected.
            if (input.Lines.Where(l => l.Id > 0).Select(l => l.Id).Distinct().Count() != input.Lines.Count(l => l.Id > 0)) throw new ArgumentException("Kalem kimliği tekrarlanıyor.");
            var description = input.Description;
            // Automatic text is added only to new vouchers; one bank-account segment per line is
            // appended, plus the customer name where there is one.
            if (input.Id == 0 && context.AutomaticDescription) description += " " + string.Join("", values.Select(v => "Banka Hesabı : " + S(v.Bank, "HesapAdi") + (v.Customer is null ? "" : " Cari Hesap : " + S(v.Customer, "Adi"))));
            // Truncation to 499 characters happens only when automatic description is on, so a
            // user-typed description is never shortened here.
            if (description.Length > 499 && context.AutomaticDescription) description = description[..499];
            // The header Tutar is the sum of the line amounts resolved in the validation loop.
            var header = new Dictionary<string, object?> { ["SirketKodu"] = Bank.Company, ["BolumKodu"] = input.Department, ["Turu"] = (short)input.Type, ["No"] = number, ["Tarih"] = input.Date, ["BelgeNo"] = input.DocumentNumber, ["Aciklama"] = description, ["GizliAciklama"] = input.PrivateDescription, ["Durumu"] = (short)input.Status, ["GizliBelge"] = input.Hidden, ["PlasiyerId"] = input.SalespersonId, ["Tutar"] = values.Sum(v => v.Amount) };
            (header[input.Id == 0 ? "EklemeZamani" : "DuzeltmeZamani"], header[input.Id == 0 ? "EkleyenKullaniciId" : "DuzeltenKullaniciId"], header[input.Id == 0 ? "EkleyenKullaniciAdiSoyadi" : "DuzeltenKullaniciAdiSoyadi"]) = (DateTime.Now, Bank.UserId, Bank.UserName + " · Web App");
            if (input.Type is 7 or 10 or 11 or 13 or 51 or 52) header["BankaId"] = values[0].Line.BankId;
            // The header is written before any movement, because every movement and ledger row
            // references id.
            var id = await Write("BankaFisleri", input.Id, header, ct, false);
            // Linked DBS, payment and POS effects are reversed before old movements are removed,
            // while oldItems still describes the previous state.
            if (input.Type is 51 or 52) await ReverseDbs(oldItems, ct);
            if (input.Type is 10 or 13) await ReversePayments(input.Type, input.Id, ct);
            if (input.Type is 7) await ReversePos(input.Id, ct);
            var oldCustomers = await Customers(oldItems, ct);
            // For DBS types the old customer rows are released and the list is emptied, so no old
            // ledger row is matched or reused below.
            if (input.Type is 51 or 52) { await ReleaseDbsCustomers(oldCustomers, ct); oldCustomers = new(); }
            // Removed: every old movement of the single-line types when Status is 1, every counter
            // row (always rebuilt), and any old movement whose id is not among the input lines.
            await Remove(oldItems.Where(h => input.Type is 7 or 10 or 11 or 13 or 51 or 52 && input.Status == 1 || B(h, "VirmanSatirHareketi") || !input.Lines.Any(l => l.Id == I(h, "ID"))).ToList(), ct);
            foreach (var v in values)
            {
                var l = v.Line;
                // Despite its name, this dictionary is the bank movement row. CariId stays 0 when
                // no customer was loaded.
                var customer = new Dictionary<string, object?> { ["SirketKodu"] = Bank.Company, ["BolumKodu"] = input.Department, ["BankaId"] = l.BankId, ["CariId"] = v.Customer is null ? 0 : l.CustomerId, ["BankaFisId"] = id, ["HareketModul"] = (short)7, ["HareketBelgeId"] = id, ["Turu"] = (short)input.Type, ["No"] = number, ["Tarih"] = v.Date, ["Tutar"] = v.Amount, ["Borc"] = v.Debit, ["Alacak"] = v.Credit, ["Komisyon"] = l.Commission, ["DovizTuru"] = (short)l.CurrencyId, ["DovizTutar"] = l.ForeignAmount, ["DovizKuru"] = l.Rate, ["GirisBankaId"] = input.Type is 5 or 6 ? l.CounterBankId : 0, ["GirisBankaDovizTuru"] = (short)(input.Type is 5 or 6 ? l.CounterCurrencyId : 0), ["GirisBankaDovizTutar"] = l.CounterForeignAmount, ["GirisBankaDovizKuru"] = l.CounterRate, ["VirmanSatirHareketi"] = false, ["Aciklama"] = l.Description, ["GizliAciklama"] = input.PrivateDescription, ["GizliBelge"] = input.Hidden, ["ProjeId"] = l.ProjectId, ["PlasiyerId"] = l.SalespersonId, ["CariHesapNo"] = l.CustomerAccount, ["CariIban"] = l.CustomerIban, ["KayitTarihi"] = DateTime.Now };
                // Direction for types 1 to 4 at Status 0: types 1 and 2 give 1, types 3 and 4 give
                // -1. Status 1 gives 0.
                if (input.Type is 1 or 2 or 3 or 4) customer["GirisCikisKodu"] = (short)(input.Status == 0 ? (input.Type is 1 or 2 ? 1 : -1) : 0);
                // Existing lines keep their original creation timestamp and get an edit timestamp
                // instead.
                if (l.Id > 0) { customer.Remove("KayitTarihi"); customer["DuzenlemeTarihi"] = DateTime.Now; }
                if (input.Type is 7)
                {
                    // With Status 1, these types write no movement for the line; their old
                    // movements were already removed above.
                    if (input.Status == 1) continue;
                    customer["GirisBankaId"] = l.CounterBankId;
                    customer["GirisCikisKodu"] = (short)-1;
                }
                if (input.Type is 10 or 13)
                {
                    if (input.Status == 1) continue;
                    customer[input.Type == 10 ? "KrediId" : "KrediKartiId"] = input.Type == 10 ? l.LoanId : l.CardId;
                    customer["GirisCikisKodu"] = (short)-1;
                    customer["GirisBankaId"] = l.CounterBankId;
                }
                if (input.Type is 11)
                {
                    if (input.Status == 1) continue;
                    customer["IslemFisiMuhasebeHesapId"] = l.AccountingAccountId;
                    customer["GirisCikisKodu"] = (short)-1;
                }
                if (input.Type is 51 or 52)
                {
                    if (input.Status == 1) continue;
                    var d = await Dbs(l.DbsRecordId, ct);
                    // The DBS definition id is copied from the DBS record. Type 51 moves in (1)
                    // and type 52 moves out (-1).
                    customer["DbsKayitId"] = l.DbsRecordId; customer["DbsTanimId"] = I(d, "TanimId"); customer["GirisCikisKodu"] = (short)(input.Type == 51 ? 1 : -1);
                    await CloseDbs(l.DbsRecordId, ct);
                }
                var movement = await Write("BankaHareketleri", l.Id, customer, ct, false);
                // The old customer ledger row is found by matching its HareketBelgeId to the
                // movement id just written.
                var bank = oldCustomers.SingleOrDefault(c => I(c, "HareketBelgeId") == movement);
                // For Status 1 the matched customer ledger row is deleted, and the block below
                // writes none.
                if (input.Status != 0 && bank is not null) await Execute("DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company", ct, ("@company", Bank.Company), ("@id", I(bank, "ID")));
                if (input.Type is 5 or 6 or 7 or 10 or 13)
                {
                    var expense = input.Type is 10 or 13 ? await AllocatePayment(input, id, l, ct) : null;
                    // The counter row copies the main row, moves it to the counter bank, swaps
                    // debit and credit, and uses the counter currency values. It is marked as a
                    // counter row.
                    var counter = new Dictionary<string, object?>(customer) { ["BankaId"] = l.CounterBankId, ["GirisBankaId"] = 0, ["Borc"] = v.Credit, ["Alacak"] = v.Debit, ["DovizTuru"] = (short)l.CounterCurrencyId, ["DovizTutar"] = l.CounterForeignAmount, ["DovizKuru"] = l.CounterRate, ["VirmanSatirHareketi"] = true };
                    if (input.Type is 7 or 10 or 13) counter["GirisCikisKodu"] = (short)1;
                    // POS counter amounts are net of commission. For example, credit 1000 with
                    // commission 25 books 975 in each of the three columns.
                    if (input.Type is 7) { counter["Borc"] = v.Credit - l.Commission; counter["Tutar"] = v.Credit - l.Commission; counter["DovizTutar"] = v.Credit - l.Commission; counter["GirisCikisKodu"] = (short)1; }
                    // With a payment expense, the counter row carries the credit minus the expense
                    // total. For example, 1000 minus 40 gives 960, and at rate 2 the foreign
                    // amount is 480.
                    if (expense is not null) { counter["Borc"] = v.Credit - expense.Total; counter["Tutar"] = v.Credit - expense.Total; counter["DovizTutar"] = (v.Credit - expense.Total) / l.Rate; counter["KrediMasrafOdemeFaturasi"] = expense.InvoiceId; }
                    await Write("BankaHareketleri", 0, counter, ct, false);
                    if (expense is not null)
                    {
                        // This second row carries the expense total without the loan link, so it
                        // and the reduced counter row add up to the full credit.
                        var bsmv = new Dictionary<string, object?>(counter) { ["KrediId"] = 0, ["KrediMasrafOdemeFaturasi"] = 0, ["Borc"] = expense.Total, ["Tutar"] = expense.Total, ["DovizTutar"] = expense.Total / l.Rate };
                        await Write("BankaHareketleri", 0, bsmv, ct, false);
                    }
                    if (input.Type is 7) await ResolvePos(id, l.PosMovementId, ct);
                }
                if (v.Customer is not null && input.Status == 0)
                {
                    // Ledger Turu is Type + 24 for DBS (51 gives 75) and 70 + Type otherwise (1
                    // gives 71). Debit and credit are mirrored from the bank movement.
                    var log = new Dictionary<string, object?> { ["SirketKodu"] = Bank.Company, ["BolumKodu"] = input.Department, ["CariId"] = l.CustomerId, ["HareketModul"] = (short)7, ["HareketBelgeId"] = movement, ["Turu"] = (short)(input.Type is 51 or 52 ? input.Type + 24 : 70 + input.Type), ["GirisCikisKodu"] = (short)(input.Type is 1 or 2 or 51 ? 1 : -1), ["Borc"] = v.Credit, ["Alacak"] = v.Debit, ["Tutar"] = v.Amount, ["AcikTutar"] = v.Amount, ["DovizTuru"] = (short)l.CurrencyId, ["DovizTutar"] = l.ForeignAmount, ["DovizKuru"] = l.Rate, ["Tarih"] = v.Date, ["Vade"] = v.Date, ["No"] = number, ["BelgeNo"] = number, ["BelgeOzelKodu"] = old?.GetValueOrDefault("Ozelkod"), ["AmbarId"] = -1, ["GizliBelge"] = input.Hidden, ["ProjeId"] = l.ProjectId, ["PlasiyerId"] = l.SalespersonId, ["Aciklama"] = BankRules.TypeName(input.Type) + " " + description + " " + l.Description, ["GizliAciklama"] = BankRules.TypeName(input.Type) + " " + input.PrivateDescription + " " + l.Description, ["KayitTarihi"] = DateTime.Now, ["KaydedenKullanici"] = Bank.UserName + " · Web App" };
                    // The DBS record's own document number and due date are used when present;
                    // otherwise the voucher document number and the line date are used.
                    if (input.Type is 51 or 52) { var d = await Dbs(l.DbsRecordId, ct); log["DbsKayitId"] = l.DbsRecordId; log["BelgeNo"] = string.IsNullOrWhiteSpace(S(d, "BelgeNo")) ? input.DocumentNumber : d["BelgeNo"]; log["Vade"] = d.GetValueOrDefault("VadeTarihi") ?? v.Date; }
                    // An existing ledger row keeps its creation fields and gets modification
                    // fields, and Write targets that row's id.
                    if (bank is not null) { log.Remove("KayitTarihi"); log.Remove("KaydedenKullanici"); log["DegistirmeTarihi"] = DateTime.Now; log["DegistirenKullanici"] = Bank.UserName + " · Web App"; }
                    await Write("CariHareketleri", bank is null ? 0 : I(bank, "ID"), log, ct, false);
                }
            }
            // Only live integration saves mark the header as an integration record and store the
            // first line's project.
            if (liveIntegration) await Write("BankaFisleri", id, new Dictionary<string, object?> { ["EntegrasyonKaydi"] = true, ["ProjeId"] = input.Lines[0].ProjectId }, ct, false);
            // The number is consumed only after every row is written, inside the same transaction.
            // The final flag is true only for type 2 in standard mode.
            await ErpNumbering.Consume(connection, t, new(Bank.Company, Bank.UserId, input.Department, 7, input.Type), input.NumberMode, input.NumberTemplateId, number, ct, null, 0, input.Type is 2 && input.NumberMode == "standard");
            // For loan payments involving expense invoices, afterPaymentFinanceCommit runs if set;
            // otherwise AssertOpen runs.
            if (input.Type is 10 && (input.Lines.Any(l => l.CreateExpenseInvoice) || oldItems.Any(h => I(h, "KrediMasrafOdemeFaturasi") > 0))) (afterPaymentFinanceCommit ?? AssertOpen)();
            await ErpBusinessLog.Write(connection, t, timeout, Bank.Company, Bank.UserId, Bank.UserName, 7, input.Type, id, "Banka fişi · " + BankRules.TypeName(input.Type), input.Id == 0, ct, false);
            // The callback gets the transaction and the new id before commit, so a failure there
            // stops the commit.
            if (beforeCommit is not null) await beforeCommit(t, id, ct);
            AssertOpen();
            // Only an owned transaction is committed here. In the finally block, an owned
            // transaction that was not committed is disposed, which rolls it back.
            if (owned is not null) await owned.CommitAsync(ct);
            return id;
        }
        finally { transaction = null; if (owned is not null) await owned.DisposeAsync(); }
    }
}
