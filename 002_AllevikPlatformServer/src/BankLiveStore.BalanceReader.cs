/*
 * Reads bank account cards and their stored live balances from the ERP database, keeps the ones
 * the session may see, and compares them with accounts reported by a remote bank service.
 * ReadBalanceRows builds BankLiveBalanceRow records, including counts of cards sharing an
 * integration id. MatchBalance uses those counts to decide whether a card's mapping is ambiguous
 * and gives it a status. The remaining static predicates test customer visibility, tax, IBAN and
 * amount equality, and the matched or open state of rows.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class BankLiveStore
{
    /// <summary>
    /// When register is false the filtered rows are returned as they are; when true they are passed
    /// through RegisterDefaultAccounts.
    /// </summary>
    IReadOnlyList<BankLiveBalanceRow> ReadBalanceRows(bool register)
    {
        // The bank table is loaded once so BankIntegrationId can resolve each account's bank in
        // memory rather than per row.
        var banks = _erp.Query("""
            SELECT ID, Kodu, Adi, EntegrasyonId, SubeKodu, VarsayilanPersonelKodu, VarsayilanProjeKodu, TanimUid
            FROM TBLBANKA
            """);
        var store = new BankCardStore(_erp, _session, _legacyConnections);
        // NULLIF turns empty-string balances and dates into NULL before conversion. The LEFT JOIN
        // keeps accounts with no personnel record, leaving their BolumKodu null.
        var rows = _erp.Query("""
            SELECT h.ID, h.HesapKodu, h.HesapAdi, h.DovizTuru, h.EntegrasyonId, h.BankaId,
                   CONVERT(DECIMAL(18,2), NULLIF(h.CanliBakiye,'')) AS CanliBakiye,
                   CONVERT(DATETIME, NULLIF(h.CanliBakiyeTarihi,'')) AS CanliBakiyeTarihi,
                   ps.PerKod AS BolumKodu,
                   (SELECT COUNT(*) FROM TBLCASABANKAENTITEGRASYON j WHERE j.HesapKodu = h.HesapKodu) AS Eslesme,
                   (SELECT COUNT(*) FROM TBLCASABANKAENTITEGRASYON j
                    WHERE j.HesapKodu = h.HesapKodu AND j.BankaId = h.BankaId) AS BankaEslesme
            FROM TBLCASABANKASERILISTESI h
            LEFT JOIN TBLPERSONELSICIL ps ON ps.PerKod = h.VarsayilanPersonelKodu
            """);
        var currencies = ReadCurrencyRows();

        // SingleOrDefault throws if two banks share an ID. A missing bank or a null EntegrasyonId
        // yields an empty string.
        string BankIntegrationId(Dictionary<string, object> r) =>
            banks.SingleOrDefault(b => Convert.ToInt32(b["ID"]) == Convert.ToInt32(r["BankaId"]))
                is { } bank
                ? Convert.ToString(bank.GetValueOrDefault("EntegrasyonId")) ?? ""
                : "";

        // Unrestricted sessions skip the department check but still need CanAccess.
        var local = rows.Where(r =>
            store.CanAccess(r) && (_session.Access.Unrestricted
                || _session.Access.Departments.Contains(Convert.ToString(r["BolumKodu"]))))
        .Select(r =>
        {
            var integrationId = Convert.ToString(r["EntegrasyonId"]) ?? "";
            var bankId = BankIntegrationId(r);
            var currencyId = Convert.ToInt32(r["DovizTuru"]);
            // The copy carries the bank's integration id into CashCardStore.Version without
            // changing the queried row.
            var card = new Dictionary<string, object>(r) { { "WebBankIntegrationId", bankId } };
            var cardId = Convert.ToInt32(r["ID"]);
            var code = Convert.ToString(r["HesapKodu"]);
            var name = Convert.ToString(r["HesapAdi"]);
            // Both copy counts run over every queried row, including ones this session cannot see.
            // For example, if two cards share integration id "A" at different banks, each gets
            // MappingCopies 2 and BankMappingCopies 1.
            return new BankLiveBalanceRow(
                cardId, code!, name!,
                CashCardStore.Version(card), integrationId, bankId,
                Convert.ToString(currencies.SingleOrDefault(d => Convert.ToInt32(d["DovizTuru"]) == currencyId)?.GetValueOrDefault("Code")) ?? "",
                Convert.ToDecimal(r["CanliBakiye"] ?? 0),
                r["CanliBakiyeTarihi"] as DateTime?,
                rows.Count(x => Convert.ToString(x["EntegrasyonId"]) == integrationId),
                rows.Count(x => Convert.ToString(x["EntegrasyonId"]) == integrationId
                    && BankIntegrationId(x) == bankId),
                currencyId);
        }).ToArray();
        if (!register) return local;
        return RegisterDefaultAccounts(local);
    }

    /// <summary>
    /// For "vomsis" the integration id alone decides a match. Other providers also need a
    /// non-blank, equal bank id.
    /// </summary>
    static bool AccountMatches(string provider, BankLiveBalanceRow l, BankLiveAccount r) =>
        l.IntegrationId == r.Id
        && (provider == "vomsis" || !string.IsNullOrWhiteSpace(l.BankId) && l.BankId == r.BankId);

    static BankLiveMatch MatchBalance(string provider, IReadOnlyList<BankLiveAccount> remote,
        IReadOnlyList<BankLiveBalanceRow> local, BankLiveBalanceRow l)
    {
        var candidates = remote.Where(r => AccountMatches(provider, l, r)).ToArray();
        // A mapping is ambiguous when the card's copy count exceeds one, or when several visible
        // rows share its key.
        var ambiguous = (provider == "vomsis" ? l.MappingCopies : l.BankMappingCopies) > 1
            || local.Count(x => x.IntegrationId == l.IntegrationId
                && (provider == "vomsis" || x.BankId == l.BankId)) > 1;
        // The checks run in order and the first failing one sets the status. For example, with one
        // candidate and matching currencies, a bank date earlier than StoredDate gives "Banka veri
        // tarihi eski".
        var status = string.IsNullOrWhiteSpace(l.IntegrationId) ? "Hesap eşleştirilmemiş"
            : ambiguous || candidates.Length > 1 ? "Birden fazla hesap eşleşiyor"
            : candidates.Length == 0 ? "Serviste hesap bulunamadı"
            : string.IsNullOrWhiteSpace(l.Currency)
                || NormalizeCurrency(l.Currency) != NormalizeCurrency(candidates[0].Currency) ? "Döviz türü uyuşmuyor"
            : candidates[0].BankDate < l.StoredDate ? "Banka veri tarihi eski"
            : "Hazır";
        // A remote balance and date are exposed only when the status is "Hazır"; otherwise both
        // are null.
        var ready = status == "Hazır";
        return new BankLiveMatch(l,
            ready ? candidates[0].Balance : null,
            ready ? candidates[0].BankDate : null,
            status);
    }

    /// <summary>
    /// A restricted session sees a row only if its type is not hidden, its YetkiKodu is empty or
    /// permitted, and its BolumKodu is empty or permitted. A missing Turu counts as type 0.
    /// </summary>
    static bool CustomerVisible(CustomerAccess access, Dictionary<string, object> r) =>
        access.Unrestricted
        || !access.HiddenTypes.Contains(Convert.ToInt16(r.GetValueOrDefault("Turu") ?? 0))
            && (string.IsNullOrEmpty(Convert.ToString(r["YetkiKodu"]))
                || access.Codes.Contains(Convert.ToString(r["YetkiKodu"])))
            && (string.IsNullOrEmpty(Convert.ToString(r["BolumKodu"]))
                || access.Departments.Contains(Convert.ToString(r["BolumKodu"])));

    static string LiveTax(Dictionary<string, object> live, string key) =>
        BankLiveMatchingRules.NormalizeTax(Convert.ToString(live.GetValueOrDefault(key)));

    /// <summary>
    /// Taxes shorter than 10 characters, or equal to one of our own normalized taxes, are not
    /// treated as a counterparty.
    /// </summary>
    static bool IsCounterpartyTax(IReadOnlyList<string> ownTaxes, string tax) =>
        tax.Length >= 10 && !ownTaxes.Select(BankLiveMatchingRules.NormalizeTax).Contains(tax);

    static bool IbanMatches(string iban, Dictionary<string, object> r) =>
        BankLiveMatchingRules.NormalizeIban(Convert.ToString(r["BankaIban"])) == iban;

    /// <summary>
    /// A row matches if either its VergiNo or its TckNo normalizes into the set.
    /// </summary>
    static bool TaxMatches(HashSet<string> taxes, Dictionary<string, object> r) =>
        taxes.Contains(BankLiveMatchingRules.NormalizeTax(Convert.ToString(r["VergiNo"])))
        || taxes.Contains(BankLiveMatchingRules.NormalizeTax(Convert.ToString(r["TckNo"])));

    static bool CustomerMatches(CustomerAccess access, int customerId, Dictionary<string, object> r) =>
        I(r, "CariId") == customerId && CustomerVisible(access, r);

    static bool IsDraftCurrency(BankLiveBulkRow draft, BankLiveCurrency d) =>
        d.DovizTuru == draft.CurrencyId;

    static bool IsCounterAccount(BankLiveBulkRow draft, BankLiveBalanceRow account, BankLiveBalanceRow a) =>
        a.Id == draft.CounterBankId && a.Id != account.Id;

    /// <summary>
    /// Signs are ignored. A Tutar of -150 matches an amount of 150, and either amount column may
    /// match either input.
    /// </summary>
    static bool AmountMatches(decimal amount, decimal local, Dictionary<string, object> r) =>
        new[] { Math.Abs(N(r, "Tutar")), Math.Abs(N(r, "TutarEksiArti")) }
            .Any(v => v == amount || v == local);

    /// <summary>
    /// A row counts as matched only with Eslendi true and a positive EslenenBankaFisId on the same
    /// calendar day. The cast throws if IslemZamaniDT is not a DateTime.
    /// </summary>
    static bool IsMatchedOnDate(decimal amount, decimal local, DateTime date, Dictionary<string, object> r) =>
        r.GetValueOrDefault("Eslendi") is true && I(r, "EslenenBankaFisId") > 0
        && ((DateTime)r["IslemZamaniDT"]).Date == date.Date
        && AmountMatches(amount, local, r);

    /// <summary>
    /// Eslendi must be literally true to count as matched, so a null or missing flag leaves the row
    /// open.
    /// </summary>
    static bool IsOpenWithAmount(decimal amount, decimal local, Dictionary<string, object> r) =>
        r.GetValueOrDefault("Eslendi") is not true && AmountMatches(amount, local, r);

    static bool IsOpenOnDate(DateTime date, Dictionary<string, object> r) =>
        r.GetValueOrDefault("Eslendi") is not true && ((DateTime)r["IslemZamaniDT"]).Date == date.Date;

    static bool IsAccount(int bankId, BankLiveBalanceRow a) => a.Id == bankId;
}
