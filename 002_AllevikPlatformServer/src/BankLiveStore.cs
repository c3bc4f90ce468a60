/*
 * Builds the data for the bulk bank-movement screens. One method previews one account's unmatched,
 * uncancelled live movements, with a suggested movement type, rate and customer for each. Another
 * suggests an exchange rate for a transfer between two of the company's bank accounts, and a third
 * previews the cash vouchers a live movement can be linked to. The rate and cash previews run
 * inside a serializable transaction and read with UPDLOCK/HOLDLOCK hints, so the rows they read
 * stay locked until the commit. Previews return anonymous objects stamped with a version built
 * from user, company and company id.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Globalization;

namespace Allevik.Platform.Server;

internal sealed partial class BankLiveStore
{
    /// <summary>
    /// Set only through BulkDepartment and kept on the instance across later calls.
    /// </summary>
    string? bulkDepartment;
    const string DirectoryFields = "Id,SirketKodu,BankaAdi,SubeNo,HesapNo,IBAN,ParaBirimi,Bakiye,KullanilabilirBakiye,GuncellemeTarihi,HesapErpId";

    /// <summary>
    /// Invariant culture keeps a dot separator on any server locale, and decimal formatting keeps
    /// the value's own scale, so 1234.50m becomes "1234.50".
    /// </summary>
    static string Exact(decimal n) => n.ToString(CultureInfo.InvariantCulture);

    async Task<BankLiveCurrencyCatalog> BulkCurrencies(SqlTransaction t, CancellationToken ct)
    {
        // The caller's transaction is passed through, so BulkRate reads currencies inside its
        // serializable transaction while BulkPreview passes null.
        var r = await Rows(t, "SELECT DovizTuru,KurDovizTuru,[MerkezBankasıKodu] FROM dbo.Dovizturleri", ct);
        return new(r.Select(r => new BankLiveCurrency((short)I(r, "DovizTuru"), (short)I(r, "KurDovizTuru"), Text(r, "MerkezBankasıKodu"))).ToArray());
    }

    internal async Task<object> BulkPreview(
        int accountId,
        BankLiveSettings settings,
        bool autoRate,
        CustomerAccess customerAccess,
        IReadOnlyList<string> ownTaxes,
        CancellationToken ct)
    {
        var accounts = await Accounts(null, ct);
        // An account id not in the returned list is treated as an access violation rather than an
        // empty preview.
        var account = accounts.SingleOrDefault(a => a.Id == accountId) ?? throw new ErpAccessDeniedException();
        var currencies = await BulkCurrencies(null, ct);
        var mappings = await Rows(null, "SELECT Id,BA,IslemTuru FROM dbo.BankaHareketEslemeBaglantisi ORDER BY Id", ct);
        var labels = await Rows(null, "SELECT HareketEslemeBaglantiId,Etiket FROM dbo.BankaHareketEslemeBaglantisiEtiketleri ORDER BY Id", ct);
        // Only rows whose Eslendi and IptalEdildi are null or 0 are read, oldest first, with Id
        // breaking ties on equal timestamps.
        var movements = await Rows(null,
            "SELECT * FROM dbo.BankaHareketCanliTempOb WHERE SirketKodu=@company AND BankaHesapErpId=@account AND ISNULL(Eslendi,0)=0 AND ISNULL(IptalEdildi,0)=0 ORDER BY IslemZamaniDT,Id", ct,
            ("@company", context.Company), ("@account", accountId));
        var items = new List<object>();
        // A null list turns off customer suggestions for every row below.
        var customers = settings.AutoCustomer ? await ReadPreparationCustomers(ct) : null;
        // Keyed by calendar day, so several movements on the same date trigger a single ERP rate
        // read.
        var rateCache = new Dictionary<DateTime, decimal>();
        foreach (var live in movements)
        {
            var signed = N(live, "TutarEksiArti");
            // A non-negative amount is matched against mappings with BA 1 and a negative amount
            // against BA 0. Each mapping is paired with its labels before SuggestedType picks a
            // movement type.
            var type = BankLiveBulkRules.SuggestedType(Text(live, "Aciklama"), signed < 0,
                mappings.Where(r => I(r, "BA") == (signed >= 0 ? 1 : 0)).Select(r => (I(r, "IslemTuru"),
                    (IReadOnlyList<string>)labels.Where(l => I(l, "HareketEslemeBaglantiId") == I(r, "Id")).Select(l => Text(l, "Etiket")).ToArray())));
            var rate = BankLiveBulkRules.BankRate(Text(live, "Faiz"));
            // A zero bank rate on a movement whose currency CanliParaBirimiTlMi accepts becomes 1.
            // Otherwise, with autoRate on and a date present, the account currency's ERP rate for
            // that day is used.
            if (rate == 0 && BankLiveBulkRules.CanliParaBirimiTlMi(Text(live, "ParaBirimi")))
                rate = 1;
            else if (rate == 0 && autoRate && live.GetValueOrDefault("IslemZamaniDT") is DateTime d)
            {
                if (!rateCache.TryGetValue(d.Date, out rate))
                    rate = (await ErpCurrencyRateReader.Read(connection, null, context.Company, account.CurrencyId, d, true, 10, timeout, ct)).Value;
                rateCache[d.Date] = rate;
            }
            // When a customer is suggested, vendor carries its id, code and title; otherwise
            // vendor is null and customerId is 0.
            var customer = customers is null ? null : SuggestPreparationCustomer(live, customers, customerAccess, ownTaxes);
            var vendor = customer is null ? null : new { id = I(customer, "CariId"), code = customer["Kodu"], title = customer["Adi"] };
            var customerId = customer is null ? 0 : I(customer, "CariId");
            // The first matching condition wins: a set ParcaliEftHavale flag or a non-blank
            // ParcaliEftGuid, then a missing date, then a zero amount. An empty string means
            // nothing blocks the row.
            var reason = live.GetValueOrDefault("ParcaliEftHavale") is true || !string.IsNullOrWhiteSpace(Text(live, "ParcaliEftGuid")) ? "Parçalı hareket kendi kayıt akışında işlenmelidir." :
                live.GetValueOrDefault("IslemZamaniDT") is not DateTime ? "Hareket tarihi eksik." :
                signed == 0 ? "Hareket tutarı sıfır." : "";
            // A signed amount of -250 yields debit "250", credit "0" and amount "250". Rows start
            // unselected, with relation and dimension ids at 0.
            items.Add(new {
                id = I(live, "Id"), posting = PostingVersion(live, account), date = live.GetValueOrDefault("IslemZamaniDT"),
                procedure = Text(live, "IslemNo"), explanation = Text(live, "Aciklama"), bankId = accountId, bankCode = account.Code,
                bankName = account.Name, debit = Exact(signed < 0 ? -signed : 0), credit = Exact(signed > 0 ? signed : 0),
                amount = Exact(Math.Abs(signed)), currency = Text(live, "ParaBirimi"), currencyId = account.CurrencyId, rate = Exact(rate),
                movementType = type, bankRelation = 0, customerId, vendor, departmentId = 0, projectId = 0, centerId = 0,
                selected = false, reason });
        }
        return new { version = $"{context.UserId}:{context.Company}:{context.CompanyId}", settings, autoRate, items,
                     currencies = currencies.Dovizturleri.Select(d => new { currencyId = d.DovizTuru, code = d.MerkezBankasıKodu, rateCurrencyId = d.KurDovizTuru }),
            accounts = (await Accounts(null, ct)).Select(a => new { id = a.Id, code = a.Code, name = a.Name, currencyId = a.CurrencyId })
        };
    }

    internal async Task<object> BulkRate(int id, int counterBankId, decimal rate, CancellationToken ct, int currencyId = 0)
    {
        using var t = connection.BeginTransaction(IsolationLevel.Serializable);
        var (live, own) = await LiveRow(id, t, ct);
        // The counter account must be accessible and different from the live row's own account.
        var counter = (await Accounts(t, ct)).SingleOrDefault(a => a.Id == counterBankId && a.Id != own.Id) ?? throw new ErpAccessDeniedException();
        var candidates = await BulkCounterCandidates(live, counter.Id, t, ct, false);
        if (live.GetValueOrDefault("IslemZamaniDT") is not DateTime date) throw new CardRuleException("Hareket tarihi eksik.");
        var day = date.Date;
        // Only same-calendar-day candidates that are not already matched count, whatever their
        // direction.
        var nearby = candidates.Where(r => ((DateTime)r["IslemZamaniDT"]).Date == day && r.GetValueOrDefault("Eslendi") is not true).ToArray();
        // A candidate with the same absolute amount is preferred. Failing that, a single same-day
        // candidate is used; with several and none equal, no transfer is passed on.
        var match = nearby.FirstOrDefault(r => Math.Abs(N(r, "TutarEksiArti")) == Math.Abs(N(live, "TutarEksiArti"))) ??
            (nearby.Length == 1 ? nearby[0] : null);
        var result = rate;
        var currencies = await BulkCurrencies(t, ct);
        // With an explicit currencyId, its rate currency must be the own account's currency,
        // otherwise the ArgumentException below is thrown. Without one, Single requires exactly
        // one currency row for the own account's currency.
        var selected = currencyId > 0
            ? currencies.Dovizturleri.SingleOrDefault(d => d.DovizTuru == currencyId && d.KurDovizTuru == own.CurrencyId)
            : currencies.Dovizturleri.Single(d => d.DovizTuru == own.CurrencyId);
        if (selected is null) throw new ArgumentException("Döviz türü banka hesabıyla uyuşmuyor.");
        // Two accounts with currency id 1 always get rate 1. Otherwise the given rate is kept
        // unless it is non-positive, or is 1 on an own account with currency id 1.
        if (own.CurrencyId == 1 && counter.CurrencyId == 1)
            result = 1;
        else if (rate <= 0 || own.CurrencyId == 1 && rate == 1)
        {
            // An outgoing live movement converts from the own account's currency to the counter's;
            // an incoming one converts the other way.
            result = BankLiveBulkRules.HesaplarArasiKurOner(currencies,
                Math.Abs(N(live, "TutarEksiArti")),
                BankLiveBulkRules.CanliParaBirimindenDovizTuru(currencies, selected.MerkezBankasıKodu),
                Transfer(match),
                (short)(N(live, "TutarEksiArti") < 0 ? own.CurrencyId : counter.CurrencyId),
                (short)(N(live, "TutarEksiArti") < 0 ? counter.CurrencyId : own.CurrencyId));
            // Only a positive suggestion is rounded, to six places: 32.4567891 becomes 32.456789.
            if (result > 0) result = Math.Round(result, 6);
        }
        // Nothing is written here; committing ends the transaction and releases the range locks
        // taken by the reads.
        await t.CommitAsync(ct);
        return new { rate = Exact(result) };
    }

    /// <summary>
    /// A null row gives null. A column value that is not a decimal becomes a null amount.
    /// </summary>
    static BankLiveTransferMovement? Transfer(Dictionary<string, object?>? r) =>
        r is null ? null : new((r.GetValueOrDefault("TutarEksiArti") as decimal?), (r.GetValueOrDefault("Tutar") as decimal?), Text(r, "ParaBirimi"));

    async Task<List<Dictionary<string, object?>>> BulkCounterCandidates(Dictionary<string, object?> live, int counter, SqlTransaction t, CancellationToken ct, bool filterDirection = true)
    {
        // Casting without a check requires the live row to carry a date.
        var day = ((DateTime)live["IslemZamaniDT"]!).Date;
        // An outgoing live movement expects an incoming counterpart, marked "A" or, with no
        // marker, a positive amount; an incoming one expects "B" or a negative amount.
        var direction = N(live, "TutarEksiArti") < 0 ? 1 : -1;
        var rows = await Rows(t,
            "SELECT * FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BankaHesapErpId=@account AND Id<>@id AND ISNULL(IptalEdildi,0)=0 AND IslemZamaniDT>=@start AND IslemZamaniDT<@end ORDER BY IslemZamaniDT,Id", ct,
             ("@company", context.Company), ("@account", counter), ("@id", I(live, "Id")), ("@start", day.AddDays(-1)), ("@end", day.AddDays(2)));
        return rows.Where(r => !filterDirection || (Text(r, "AlacakBorc").Equals(direction > 0 ? "A" : "B", StringComparison.OrdinalIgnoreCase) ||
            (string.IsNullOrEmpty(Text(r, "AlacakBorc")) && Math.Sign(N(r, "TutarEksiArti")) == direction))).ToList();
    }

    internal void BulkDepartment(string? department) => bulkDepartment = department;

    /// <summary>
    /// Takes the first option in "standard" mode with a non-empty preview and throws when none
    /// qualifies.
    /// </summary>
    async Task<ErpNumberOption> BulkNumber(SqlTransaction t, string department, int module, int operation, CancellationToken ct) =>
        (await ErpNumbering.Read(connection, t, new(context.Company, context.UserId, department, module, operation), ct)).FirstOrDefault(o => o.Mode is "standard" && o.Preview.Length > 0)
            ?? throw new CardRuleException("Bu işlem için geçerli standart numara şablonu bulunamadı.");

    static string CashLinkVersion(Dictionary<string, object?> live, Dictionary<string, object?> cash, BankLiveBalanceRow account) =>
        CashCardStore.Version(new() { ["live"] = CashCardStore.Version(live), ["cash"] = CashCardStore.Version(cash), ["account"] = account.Version });

    async Task<List<Dictionary<string, object?>>> CashLinkRows(Dictionary<string, object?> live, SqlTransaction t, CashWriteContext cashAccess, bool linked, string search, CancellationToken ct)
    {
        if (live.GetValueOrDefault("IslemZamaniDT") is not DateTime date) throw new CardRuleException("Canlı hareket tarihi eksik.");
        // A linked movement loads only the voucher whose ID is EslenenBankaFisId; an unlinked one
        // loads vouchers dated from the day before the movement onward. An empty search matches
        // every row; otherwise the text must appear in number, explanation or cash code.
        var rows = await Rows(t,
            "SELECT f.*,k.YetkiKodu WebCashCode,k.KasaKodu WebCashCodeText,k.Adi WebCashName FROM dbo.KasaFisleri f WITH(UPDLOCK,HOLDLOCK)\r\nJOIN dbo.KasaKartlari k WITH(HOLDLOCK) ON k.ID=f.KasaId AND k.SirketKodu=f.SirketKodu\r\n" +
            "WHERE f.SirketKodu=@company AND f.BankaHesapId=@account AND " + (linked ? "f.ID=@id" : "f.Tarih>=@start") + "\r\n" +
            "AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),f.No),N'')+N' '+COALESCE(CONVERT(nvarchar(max),f.Aciklama),N'')+N' '+COALESCE(CONVERT(nvarchar(max),k.KasaKodu),N''))>0) ORDER BY f.Tarih,f.ID", ct,
            ("@company", context.Company), ("@account", I(live, "BankaHesapErpId")), ("@id", I(live, "EslenenBankaFisId")), ("@start", date.AddDays(-1)), ("@search", search));
        // Rows the caller may not see by cash code or department are dropped after the query.
        return rows.Where(r => cashAccess.CanCode(r.GetValueOrDefault("WebCashCode")) && cashAccess.CanDepartment(r.GetValueOrDefault("BolumKodu"))).ToList();
    }

    internal async Task<object> CashMatchPreview(int id, string search, CashWriteContext cashAccess, CancellationToken ct)
    {
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var t = connection.BeginTransaction(IsolationLevel.Serializable);
        var (live, account) = await LiveRow(id, t, ct);
        var linked = live.GetValueOrDefault("Eslendi") is true;
        // An already matched movement must be linked to a cash voucher: no bank-movement link, and
        // EslemeTuru 70 or 71.
        if (linked && (I(live, "EslenenBankaHareketId") > 0 || I(live, "EslemeTuru") is not (70 or 71))) throw new CardRuleException("Bu hareket mevcut kasa fişiyle eşlenmemiş.");
        var rows = await CashLinkRows(live, t, cashAccess, linked, search, ct);
        // At most 101 rows are shaped, while candidateCount reports the full filtered count.
        var items = rows.Take(101).Select(r => new { id = I(r, "ID"), cashId = I(r, "KasaId"), number = r.GetValueOrDefault("No"), explanation = r.GetValueOrDefault("Aciklama"), cash = Convert.ToString(r.GetValueOrDefault("WebCashCodeText")) + " · " + Convert.ToString(r.GetValueOrDefault("WebCashName")), date = r.GetValueOrDefault("Tarih"),
            kind = I(r, "Turu"), foreignAmount = N(r, "DovizToplami"), amount = N(r, "Toplam"), version = CashLinkVersion(live, r, account) }).ToArray();
        await t.CommitAsync(ct);
        return new { liveId = id, version = $"{context.UserId}:{context.Company}:{context.CompanyId}", linked, rows = items,
            candidateCount = rows.Count };
    }
}
