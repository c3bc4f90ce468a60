/*
 * Builds receipt report data for live bank movements, resolves which source document a matched
 * live bank row points to, and provides the checks and lookups used when a transfer is split.
 * Receipts reads every requested movement inside one transaction, keeps only movements whose
 * account is in the caller's Accounts list, picks a cached live-account row through ReceiptCache,
 * and turns each Receipt from BankLiveReceiptRules.Build into a column map. Related follows the
 * stored matching fields and re-checks company, account and department scope before returning a
 * module, document id, type and cash id. SplitCustomer loads a customer under access checks, and
 * SplitCustomerDefaults reports that customer's currency and project.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Reflection;

namespace Allevik.Platform.Server
{
    internal sealed partial class BankLiveStore
    {
        internal async Task<ReportDataSnapshot> Receipts(int[] ids, BankLiveReceiptRules.Company company, Func<decimal, string> words, Func<string, byte[]> logo, CancellationToken ct)
        {
            // Accepts 1 to 100 positive, distinct ids; for example [5, 5] fails because Distinct
            // leaves one element against a length of two.
            if (ids == null || ids.Length is < 1 or > 100 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
                throw new ArgumentException("Dekont için 1–100 farklı hareket seçin.");
            // Repeatable read keeps the rows already read unchanged until the commit below, so
            // every receipt in one snapshot sees the same data.
            using var t = connection.BeginTransaction(System.Data.IsolationLevel.RepeatableRead);
            var accounts = await Accounts(t, ct);
            var items = new List<Dictionary<string, object>>();
            // The company's cached account rows are loaded once per call and shared by every id in
            // the loop.
            var cache = await Rows(t, "SELECT * FROM dbo.BankaHesaplariCanli WHERE SirketKodu=@company", ct, ("@company", context.Company));
            foreach (var id in ids)
            {
                // A movement that is missing for this company throws the same access error as one
                // that is hidden, so other companies' ids cannot be told apart from absent ones.
                var m = (await Rows(t, "SELECT * FROM dbo.BankaHareketCanliTempOb WHERE SirketKodu=@company AND Id=@id", ct, ("@company", context.Company), ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                int accountId = I(m, "BankaHesapErpId");
                if (!accounts.Any(a => a.Id == accountId)) throw new ErpAccessDeniedException();
                // Single throws unless exactly one account row exists for the id.
                var account = (await Rows(t, "SELECT * FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND ID=@id", ct, ("@company", context.Company), ("@id", accountId))).Single();
                // A missing bank row is allowed and is passed to Build as null.
                var bank = (await Rows(t, "SELECT * FROM dbo.Bankalar WHERE SirketKodu=@company AND ID=@id", ct, ("@company", context.Company), ("@id", I(account, "BankaId")))).SingleOrDefault();
                var row = ReceiptCache(cache, m, account);
                var e = BankLiveReceiptRules.Build(To<BankLiveReceiptRules.Movement>(m), To<BankLiveReceiptRules.Account>(account), bank == null ? null : To<BankLiveReceiptRules.Bank>(bank), row == null ? null : To<BankLiveReceiptRules.Cache>(row), company, words);
                // Each public Receipt property becomes a key holding its value, except LogoDosya,
                // which is replaced by the Logo bytes that the logo callback returns for that file
                // name.
                var item = typeof(BankLiveReceiptRules.Receipt).GetProperties().Where(p => p.Name != nameof(BankLiveReceiptRules.Receipt.LogoDosya)).ToDictionary(p => p.Name, p => p.GetValue(e));
                item["Logo"] = string.IsNullOrEmpty(e.LogoDosya) ? null : logo(e.LogoDosya);
                items.Add(item);
            }
            await t.CommitAsync(ct);
            // Columns are built from the same filtered property list as the item keys, so the two
            // stay in step, with Logo added last as the only binary column.
            var columns = typeof(BankLiveReceiptRules.Receipt).GetProperties().Where(p => p.Name != nameof(BankLiveReceiptRules.Receipt.LogoDosya)).Select(p => new ReportDataColumn(p.Name, "string")).Append(new ReportDataColumn("Logo", "base64Binary")).ToArray();
            return new ReportDataSnapshot("BankLiveReceipts", "Receipts", "BankLiveReceipt", [new ReportDataTable("Receipts", columns, items)]);
        }

        /// <summary>
        /// Copies a row into T by serialising it to JSON and reading it back; with default options,
        /// keys must match property names exactly, including case.
        /// </summary>
        private static T To<T>(Dictionary<string, object> row) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(row))!;
        /// <summary>
        /// Tries three keys in order and returns the newest match for the first key that finds any:
        /// account ERP id, then normalised IBAN, then account number.
        /// </summary>
        internal static Dictionary<string, object> ReceiptCache(IReadOnlyList<Dictionary<string, object>> cache, Dictionary<string, object> movement, Dictionary<string, object> account)
        {
            var exact = cache.Where(r => I(r, "HesapErpId") == I(movement, "BankaHesapErpId")).ToArray();
            if (exact.Length > 0) return Newest(exact);
            // The first non-empty normalised value wins: the account's Iban, then the movement's
            // ResponseHesapNo, then the movement's HesapNo.
            var iban = BankLiveReceiptRules.NormalizeIban(Convert.ToString(account.GetValueOrDefault("Iban"))) is { Length: > 0 } value ? value : BankLiveReceiptRules.NormalizeIban(Convert.ToString(movement.GetValueOrDefault("ResponseHesapNo"))) is { Length: > 0 } response ? response : BankLiveReceiptRules.NormalizeIban(Convert.ToString(movement.GetValueOrDefault("HesapNo")));
            if (iban.Length > 0) { var matches = cache.Where(r => BankLiveReceiptRules.NormalizeIban(Convert.ToString(r.GetValueOrDefault("IBAN"))) == iban).ToArray(); if (matches.Length > 0) return Newest(matches); }
            // Uses the first non-blank HesapNo, from the account first and then from the movement,
            // trimmed and later compared ignoring case.
            var number = new object?[] { account.GetValueOrDefault("HesapNo"), movement.GetValueOrDefault("HesapNo") }.Select(Convert.ToString).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
            return string.IsNullOrEmpty(number) ? null : Newest(cache.Where(r => string.Equals(Convert.ToString(r.GetValueOrDefault("HesapNo"))?.Trim(), number, StringComparison.OrdinalIgnoreCase)));
        }

        // "Karşı Belge" satırının kaynak belge bağlantısını bu ekranla aynı işlem içinde tekrar doğrular.
        internal async Task<object> Related(int id, CancellationToken ct)
        {
            // Serializable isolation stops the linked rows that are checked here from changing
            // before the commit.
            using var t = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
            var (live, _) = await LiveRow(id, t, ct);
            // Types 70 and 71 link the live row to a cash voucher rather than to another movement,
            // and the result is reported as module 4.
            if (live.GetValueOrDefault("Eslendi") is true && I(live, "EslenenBankaHareketId") == 0 && I(live, "EslenenBankaFisId") > 0 && I(live, "EslemeTuru") is 70 or 71)
            {
                // Filtering on BankaHesapId means a voucher that belongs to a different bank
                // account returns no row and is denied.
                var cashRows = await Rows(t, "SELECT ID,KasaId,Turu,BolumKodu FROM dbo.KasaFisleri WHERE SirketKodu=@company AND ID=@id AND BankaHesapId=@account", ct, ("@company", context.Company), ("@id", I(live, "EslenenBankaFisId")), ("@account", I(live, "BankaHesapErpId")));
                var cash = cashRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                if (!context.Access.Unrestricted && !context.Access.Departments.Contains(Convert.ToString(cash["BolumKodu"])!)) throw new ErpAccessDeniedException();
                await t.CommitAsync(ct);
                return new { Module = 4, Id = I(cash, "ID"), Type = I(cash, "Turu"), CashId = I(cash, "KasaId") };
            }
            if (live.GetValueOrDefault("Eslendi") is true && I(live, "EslenenBankaHareketId") == 0 && I(live, "EslenenBankaFisId") > 0)
            {
                // Types 61, 62, 65 and 66 point to cheque/note registers; every other type points
                // to a bank voucher.
                int linkedType = I(live, "EslemeTuru"); bool cheque = linkedType is 61 or 62 or 65 or 66;
                string query = cheque ? "SELECT ID,Turu,BolumKodu FROM dbo.CekSenetBordrolari WHERE SirketKodu=@company AND ID=@id AND BankaId=@account AND Turu=@type"
                    : "SELECT f.ID,f.Turu,f.BolumKodu FROM dbo.BankaFisleri f WHERE f.SirketKodu=@company AND f.ID=@id AND (f.Turu=@type OR @type=0 AND f.Turu=7 AND EXISTS(SELECT 1 FROM dbo.BankaHareketleri o WHERE o.SirketKodu=@company AND o.VisaPosVirmanFisId=f.ID AND o.CanliHareketId=@live)) " +
                    "AND EXISTS(SELECT 1 FROM dbo.BankaHareketleri h WHERE h.SirketKodu=@company AND h.BankaId=@account AND (h.HareketModul=7 AND h.HareketBelgeId=f.ID AND h.BankaFisId=f.ID OR f.FaturaModulu=1 AND h.HareketModul=3 AND h.HareketBelgeId=f.BagliBelgeFaturaId))";
                // Cheque link types map to register types 61→3, 62→4, 65→13 and 66→14. Voucher
                // types pass through unchanged, and type 0 also accepts a type 7 voucher that a
                // movement ties to this live id through VisaPosVirmanFisId.
                var legacy = (await Rows(t, query, ct, ("@company", context.Company), ("@id", I(live, "EslenenBankaFisId")), ("@account", I(live, "BankaHesapErpId")), ("@type", cheque ? linkedType switch { 61 => 3, 62 => 4, 65 => 13, _ => 14 } : linkedType), ("@live", id))).SingleOrDefault() ?? throw new CardRuleException("Eski ERP bağlantısının kaynak belgesi hesap/şirket kapsamında doğrulanamadı. İlgili modülden inceleyin.", 409);
                if (!context.Access.Unrestricted && !context.Access.Departments.Contains(Convert.ToString(legacy["BolumKodu"])!)) throw new ErpAccessDeniedException();
                await t.CommitAsync(ct);
                // Cheque registers are reported as module 6 and bank vouchers as module 7, with no
                // cash id.
                return new { Module = cheque ? 6 : 7, Id = I(legacy, "ID"), Type = I(legacy, "Turu"), CashId = 0 };
            }
            var targets = await Targets(live, t, ct, true);
            var row = targets.SingleOrDefault();
            // The target list must hold exactly one row whose CanliHareketId is this id;
            // SingleOrDefault throws if there is more than one.
            if (live.GetValueOrDefault("Eslendi") is not true || row == null || I(row, "CanliHareketId") != id)
                throw new CardRuleException("Karşılıklı belge bağlantısı doğrulanamadı. Listeyi yenileyin.", 409);
            int module = I(row, "HareketModul"), document = I(row, "HareketBelgeId"), type = I(row, "Turu");
            if (module == 7)
            {
                // A bank voucher movement is accepted only when its BankaFisId equals its document
                // id.
                if (I(row, "BankaFisId") != document) throw new CardRuleException("Banka fişi ilişkisi tutarsız.", 409);
            }
            else if (module == 3)
            {
                // A service invoice resolves to the single bank voucher that references it with
                // FaturaModulu 1, and is then reported as that voucher in module 7.
                var pos = await Rows(t, "SELECT ID,Turu FROM dbo.BankaFisleri WHERE SirketKodu=@company AND BagliBelgeFaturaId=@id AND FaturaModulu=1", ct, ("@company", context.Company), ("@id", document));
                if (pos.Count != 1) throw new CardRuleException("Banka hizmet faturasının fiş bağlantısı tekil değil.", 409);
                document = I(pos[0], "ID"); type = I(pos[0], "Turu"); module = 7;
            }
            else if (module == 6)
            {
                var bordro = (await Rows(t, "SELECT Turu FROM dbo.CekSenetBordrolari WHERE SirketKodu=@company AND ID=@id", ct, ("@company", context.Company), ("@id", document))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                type = I(bordro, "Turu");
            }
            else if (module != 4) throw new CardRuleException("Bu kaydın kaynak belge ekranı henüz aktarılmadı.", 409);
            // Module 4 keeps the row's own document and type and adds its KasaId.
            var result = new { Module = module, Id = document, Type = type, CashId = I(row, "KasaId") };
            await t.CommitAsync(ct);
            return result;
        }

        /// <summary>
        /// Returns a copy with salesperson and automatic-description requirements switched off,
        /// leaving the caller's context unchanged.
        /// </summary>
        private static BankVoucherContext IntegrationContext(BankVoucherContext ctx) => ctx with { SalespersonRequired = false, PurchaseSalespersonRequired = false, AutomaticDescription = false };
        private static void SplitCurrency(Dictionary<string, object> live, BankLiveBalanceRow account)
        {
            // Accepts only accounts with currency id 1 whose live currency normalises to TRY.
            if (account.CurrencyId != 1 || BankLiveMatchingRules.NormalizeCurrency(Text(live, "ParaBirimi")) != "TRY")
                throw new CardRuleException("Kaynak parçalı havale/EFT komutu yalnız TL/kur 1 kaydeder. Dövizli hesap için doğrulanmış parçalı kayıt akışı henüz aktarılmadı.", 409);
            // The amount must be positive and equal the absolute signed amount; for example 150
            // against -150 passes, while 150 against -149.5 fails.
            if (N(live, "Tutar") <= 0 || N(live, "Tutar") != Math.Abs(N(live, "TutarEksiArti")))
                throw new CardRuleException("Kaynak tutarı ile işaretli banka tutarı uyuşmuyor. Komisyon/tutar ilişkisi doğrulanmadan parçalı kayıt yapılamaz.", 409);
        }
        private async Task<Dictionary<string, object>> SplitCustomer(int id, BankVoucherContext ctx, SqlTransaction t, bool active, CancellationToken ct)
        {
            // HOLDLOCK: seçim/doğrulama/kaydet arası cari update'i SQL karara karışamaz.
            var row = (await Rows(t, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company " + (active ? "AND Aktif=1" : ""), ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Rejects the customer when the authority code fails, when a non-empty department is
            // not allowed, when its type is hidden for a restricted user, or when its type is 90
            // and only active customers were asked for.
            if (!ctx.Code(row.GetValueOrDefault("YetkiKodu")) || (!string.IsNullOrEmpty(Text(row, "BolumKodu")) && !ctx.Department(row["BolumKodu"])) || (!ctx.Bank.Access.Unrestricted && ctx.Bank.Access.HiddenTypes.Contains((short)I(row, "Turu"))) || active && I(row, "Turu") == 90)
                throw new ErpAccessDeniedException();
            return row;
        }
        internal async Task<object> SplitCustomerDefaults(int id, BankVoucherContext ctx, CancellationToken ct)
        {
            // Runs without a transaction and accepts only active customers.
            var row = await SplitCustomer(id, ctx, null, true, ct);
            // When no currency row matches the customer's currency type, the currency falls back
            // to "TRY".
            var currency = (await Rows(null, "SELECT [MerkezBankasıKodu] Code FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", I(row, "DovizTuru")))).SingleOrDefault();
            var project = I(row, "ProjeId") > 0 ? (await Rows(null, "SELECT Id id,Kodu code,Adi name,Durumu FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(row, "ProjeId")), ("@company", context.Company))).SingleOrDefault() : null;
            // A project is valid when none is set, or when the project row was found and its
            // Durumu is present and equal to 0.
            return new { Currency = currency == null ? "TRY" : Text(currency, "Code"), ProjectId = I(row, "ProjeId"), Project = project, ProjectValid = I(row, "ProjeId") == 0 || project?.GetValueOrDefault("Durumu") != null && I(project, "Durumu") == 0 };
        }
    }
}
